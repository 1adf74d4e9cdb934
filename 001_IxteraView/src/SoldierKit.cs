using UnityEngine;

namespace Ixtera.View
{
    /// <summary>Draws soldiers, horses and arrows from the prop kit.</summary>
    public sealed class SoldierKit
    {
        /// <summary>Where each drawn piece goes.</summary>
        public delegate void Sink(PropLibrary.Prop p, in Matrix4x4 world, Material over);

        readonly PropLibrary props;

        public SoldierKit(PropLibrary props) { this.props = props; }
    }
}
