using Ixtera.View;
using UnityEngine;
using Xunit;

namespace Ixtera.Tests;

[Collection("Engine")]
public class UiButtonTests
{
    [Fact]
    public void ClickRunsTheButtonAndAGreyedOneSaysWhy()
    {
        var canvas = Ui.Canvas("Test card", 1000);
        int pressed = 0;
        string said = null;
        UiButton.ShowWhy = why => said = why;
        var button = Ui.Button(canvas.transform, "Press me", null, ButtonStyle.Primary, () => pressed++, 80f);
        Ui.At((RectTransform)button.transform, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(300f, 80f));

        Assert.Equal("", Engine.Execute("click Press me"));
        Assert.Equal(1, pressed);

        button.Interactable = false;
        button.Why = "not yet";
        Engine.Execute("click Press me");
        Assert.Equal(1, pressed);
        Assert.Equal("not yet", said);
        Object.DestroyImmediate(canvas.gameObject);
    }
}
