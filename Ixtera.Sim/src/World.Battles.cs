using System; using System.Collections.Generic; using System.IO;
namespace Ixtera.Sim {
  public sealed partial class World {
  /// <summary>The archer posted on a wall, built on the ranged pawn of the matching era.</summary>
  public static PawnDef WallArcher(int level)
  {
    // Wall level 1 gives era 1, level 2 era 3, level 3 era 5, held to 1..6.
    int era=Math.Max(1,Math.Min(6,1+(level-1)*2));
    var bow=PawnTable.Old(3301,era);
    return new PawnDef(7010+level,era,"Wall Archer",PawnType.Archer,0,bow.AttackSpeed,bow.Hp,bow.Attack,bow.Range+1,bow.SwingMs,bow.HitMs,bow.BulletSpeed,bow.BulletId,bow.AttackRestrain,bow.DefenseRestrain,false);
  }
  /// <summary>Guards standing at a gate of a whole ring; none elsewhere.</summary>
  public int GateGuards(WallRing ring,int edge)
  {
    if(!ring.Closed || !ring.IsGate(edge)) return 0;
    return GuardsAt(ring.Level)+PolicyValue(ring.Owner,Policies.Gatekeepers);
  }
  /// <summary>
  /// The extra cost of crossing from one plot to the next over a wall:
  /// 0 if no foreign wall is in the way, -1 if it may not be crossed at all.
  /// </summary>
  public int WallCross(int from,int to,int mover)
  {
    if(mover<0 || Rings.Count==0) return 0;
    int dir=DirTo(from,to);
    if(dir<0 || !WallEdge(from,dir,out WallRing ring,out int edge)) return 0;
    int owner=ring.Owner;
    if(owner==mover || Allies(owner,mover)) return 0;
    if(!IsWild(mover) && PvE) return -1;
    if(!ring.Closed) return 15;
    return ring.IsGate(edge)?30:150;
  }
  /// <summary>
  /// Lays out a ring of the given radius around a player's capital: the plots
  /// inside, the blocked plots on the rim and the wall edges in order around
  /// the centre. Why names the reason if the ring can't be built.
  /// </summary>
  public RingPlan PlanRing(int player,int radius,ICollection<int> leftOut=null)
  {
    var plan=new RingPlan { Radius=radius };
    int capital=player>=0 && player<Players.Count ? Players[player].Capital : -1;
    if(capital<0) { plan.Why="you have no capital"; return plan; }
    if(radius<1 || radius>MaxRingRadius) { plan.Why="a ring's radius is 1 to 6"; return plan; }
    var cells=new List<int>();
    Map.Around(capital,radius,cells);
    int full=0;
    // Counts the plots of a full hex of this radius, 3r(r+1)+1; radius 2 gives 19. Fewer found
    // plots means the map edge cut the ring.
    for(int q=-radius;q<=radius;q++)
      for(int r=Math.Max(-radius,-q-radius);r<=Math.Min(radius,-q+radius);r++) full++;
    if(cells.Count<full) { plan.Why="the ring would run off the map"; return plan; }
    var inside=new HashSet<int>();
    foreach(int c in cells)
    {
      bool rim=Map.Distance(c,capital)==radius;
      if(!Map.Holdable(c))
      {
        if(rim) plan.Blocked.Add(c);
        // A blocked inside plot always stays inside; a blocked rim plot stays inside unless it is
        // listed in leftOut.
        if(!rim || leftOut==null || !leftOut.Contains(c)) inside.Add(c);
      }
      else
      {
        // Only the first plot not owned by the player is reported, but the loop goes on so Blocked
        // and Inside are still filled.
        if(Owner[c]!=player && plan.Why==null) plan.Why=$"the plot at ({Map.Col(c)}, {Map.Row(c)}) inside the ring isn't yours";
        inside.Add(c);
      }
    }
    plan.Inside.AddRange(inside); plan.Inside.Sort(); plan.Blocked.Sort();
    foreach(int c in plan.Inside)
      for(int d=0;d<6;d++) { int n=Map.Neighbor(c,d); if(n<0 || !inside.Contains(n)) plan.Edges.Add((c,d)); }
    // Order the edges by the angle of their midpoints around the capital.
    Flat(capital,out long cx,out long cy);
    var around=new List<((int Cell,int Dir) edge,long x,long y)>();
    foreach(var e in plan.Edges)
    {
      Flat(e.Cell,out long ex,out long ey);
      var h=Hex.Directions[e.Dir];
      // Midpoints are kept at twice the scale so they stay integers: the shift to the neighbour's
      // centre is (2q+r)*866 across and r*1500 down, and halving it lands on the shared edge.
      long mx=2L*ex+(2L*h.Q+h.R)*866L, my=2L*ey+h.R*1500L;
      // Offsets from the capital are doubled to match the doubled midpoints, so the sort sees
      // positions relative to the centre.
      around.Add((e,mx-2L*cx,my-2L*cy));
    }
    around.Sort((a,b)=>{
      int sa=HalfTurn(a.x,a.y),sb=HalfTurn(b.x,b.y);
      if(sa!=sb) return sa.CompareTo(sb);
      // Cross product of the two midpoint offsets orders edges in the same half-plane by angle;
      // the offsets are bounded by the map size, so the products stay within a long.
      long cross=a.x*b.y-a.y*b.x;
      if(cross!=0) return cross>0?1:-1;
      // Equal angle and half-plane falls back to cell*6+direction, so the order is total and the
      // same on every run.
      return (a.edge.Cell*6+a.edge.Dir).CompareTo(b.edge.Cell*6+b.edge.Dir); });
    plan.Edges.Clear();
    foreach(var e in around) plan.Edges.Add(e.edge);
    // Fewer than 8 edges is refused only when no earlier reason was set, so the first reason found
    // is the one reported.
    if(plan.Why==null && plan.Edges.Count<8) plan.Why="too small a ring";
    return plan;
  }
  /// <summary>Four gates spread evenly around a ring, starting at the offset.</summary>
  public static List<int> GatesFor(int edges,int offset)
  {
    var gates=new List<int>();
    if(edges<=0) return gates;
    // Wraps the offset into 0..edges-1 for negative values too; -1 with 12 edges gives 11.
    offset=(offset%edges+edges)%edges;
    // Gates sit a quarter of the ring apart, rounded down: 18 edges and offset 0 give 0, 4, 9, 13.
    // With fewer than 4 edges some gates repeat.
    for(int i=0;i<4;i++) gates.Add((offset+i*edges/4)%edges);
    return gates;
  }
  public int[] RingCost(int player,int edges,int level)
  {
    var cost=Res.Of(0,0,0);
    int cut=PolicyValue(player,Policies.ImminentVictory);
    // The level is held to 1..20 and policy 1013 takes that percent off; multiplying before
    // dividing keeps small costs from rounding to zero.
    for(int i=0;i<Res.Count && i<EdgeCost.Length;i++) cost[i]=EdgeCost[i]*edges*Math.Max(1,Math.Min(RingTop,level))*(100-cut)/100;
    return cost;
  }
  public int RingSeconds(int player,int edges,int level)
  {
    // Build time gets 4/3 of the same policy cut, so time drops faster than cost; a cut of 75 or
    // more brings the time to zero or below.
    return EdgeSeconds*edges*Math.Max(1,Math.Min(RingTop,level))*(100-PolicyValue(player,Policies.ImminentVictory)*4/3)/100;
  }
  /// <summary>
  /// Builds a new ring, replacing the old one (which pays back half its
  /// worth). leftOut lists blocked rim plots, comma separated, to leave
  /// outside. Returns the reason it failed, or null.
  /// </summary>
  public string BuildRing(int player,int radius,int gateOffset,string leftOut)
  {
    var realm=RealmOf(player);
    if(realm==null) return "no realm";
    var skip=new HashSet<int>();
    if(!string.IsNullOrEmpty(leftOut))
      foreach(var s in leftOut.Split(',')) if(int.TryParse(s,out int cell)) skip.Add(cell);
    var plan=PlanRing(player,radius,skip);
    if(plan.Why!=null) return plan.Why;
    var old=RingOf(player);
    if(old!=null)
    {
      if(TimeMs<old.ReadyMs) return "the ring is still being built";
      foreach(int c in old.Inside) if(BattleAt(c)!=null) return "there is a battle at the wall";
    }
    var cost=RingCost(player,plan.Edges.Count,1);
    var back=old!=null ? RingCost(player,old.Edges.Count,old.Level) : null;
    // Half of the old ring's worth at its level comes off the new cost, per resource, never below
    // zero, so no refund goes past the new price.
    if(back!=null) for(int i=0;i<cost.Length;i++) cost[i]=Math.Max(0,cost[i]-back[i]/2);
    string why=Afford(realm,cost);
    if(why!=null) return why;
    Pay(realm,cost);
    // The old ring is dropped only after payment succeeds, so a failed build leaves it untouched.
    if(old!=null) Rings.Remove(old);
    var ring=new WallRing { Owner=player, Centre=Players[player].Capital, Radius=radius, GateOffset=gateOffset,
      ReadyMs=TimeMs+RingSeconds(player,plan.Edges.Count,1)*1000 };
    ring.Inside.AddRange(plan.Inside);
    ring.Edges.AddRange(plan.Edges);
    ring.Gates.AddRange(GatesFor(plan.Edges.Count,gateOffset));
    Rings.Add(ring);
    RecomputeWalls();
    return null;
  }
  public string UpgradeRing(int player)
  {
    var realm=RealmOf(player); var ring=RingOf(player);
    if(realm==null || ring==null) return "you have no wall ring";
    if(TimeMs<ring.ReadyMs) return "the ring is still being built";
    if(ring.Level>=RingTop) return "the ring is at its highest level";
    // The level cap comes from the hall level; the message assumes hall level sits five below the
    // ring level it unlocks.
    if(ring.Level+1>AltarLevelCap(realm.HallLevel)) return $"upgrade the Village Hall to level {ring.Level+1-5} first";
    if(!ring.Closed) return "mend the broken wall first";
    var cost=RingCost(player,ring.Edges.Count,ring.Level+1);
    string why=Afford(realm,cost);
    if(why!=null) return why;
    Pay(realm,cost);
    ring.Level++;
    ring.ReadyMs=TimeMs+RingSeconds(player,ring.Edges.Count,ring.Level)*1000;
    RecomputeWalls();
    return null;
  }
  public string MendRing(int player)
  {
    var realm=RealmOf(player); var ring=RingOf(player);
    if(realm==null || ring==null) return "you have no wall ring";
    if(ring.Closed) return "nothing is broken";
    foreach(int e in ring.Broken) if(BattleAt(ring.Edges[e].Item1)!=null) return "there is a battle at the wall";
    var cost=RingCost(player,ring.Broken.Count,ring.Level);
    string why=Afford(realm,cost);
    if(why!=null) return why;
    Pay(realm,cost);
    ring.Broken.Clear();
    // A mended ring needs at least three seconds before it counts as ready, and an unfinished
    // build or upgrade keeps its longer time.
    ring.ReadyMs=Math.Max(ring.ReadyMs,TimeMs+3000L);
    RecomputeWalls();
    return null;
  }
  public int RingVersion { get; private set; }
  /// <summary>Rebuilds the edge lookup and the enclosed plots from the rings.</summary>
  private void RecomputeWalls()
  {
    RingVersion++;
    wallEdges.Clear();
    // Enclosure marks store owner+1 so that 0 means no ring covers the plot.
    if(enclosed==null) enclosed=new int[Map.Count]; else Array.Clear(enclosed,0,enclosed.Length);
    foreach(var ring in Rings)
    {
      for(int i=0;i<ring.Edges.Count;i++)
      {
        var (cell,dir)=ring.Edges[i];
        wallEdges[cell*6L+dir]=(ring,i);
        int across=Map.Neighbor(cell,dir);
        // Each wall edge is listed from both sides, so a crossing finds it whichever plot it
        // starts from.
        if(across>=0) wallEdges[across*6L+(dir+3)%6]=(ring,i);
      }
      // Only whole, finished rings enclose; broken or unfinished ones still block as edges.
      if(ring.Closed && TimeMs>=ring.ReadyMs)
        foreach(int c in ring.Inside) enclosed[c]=ring.Owner+1;
    }
  }
  private void TickRings()
  {
    int ready=0;
    foreach(var ring in Rings) if(TimeMs>=ring.ReadyMs) ready++;
    // Walls are rebuilt only when the number of finished rings changes, which is how a build
    // finishing becomes visible.
    if(ready!=ringsReadySeen) { ringsReadySeen=ready; RecomputeWalls(); }
  }
  /// <summary>Which half turn a point lies in, for the angle sort: 0 for angles from 0 up to
  /// (not including) 180 degrees, 1 for the rest.</summary>
  private static int HalfTurn(long x,long y) { return y<0 || (y==0 && x<0) ? 1 : 0; }
  private void Flat(int cell,out long x,out long y)
  {
    int col=Map.Col(cell),row=Map.Row(cell);
    x=(2L*col+(row&1))*866L;
    y=row*1500L;
  }
  /// <summary>
  /// Removes the old single wall-piece buildings, refunding what each level
  /// cost to the owner's realm, and clears the masons.
  /// </summary>
  private void RefundOldWallPieces()
  {
    if(Buildings==null) return;
    foreach(var cell in new List<int>(buildingCells)) {
      var b=Buildings[cell];
      if(!IsWallPiece(b.Type)) continue;
      if(Owner[cell]>=0) { var r=RealmOf(Owner[cell]); if(r!=null)
        for(int level=1;level<=Math.Max(1,b.Level);level++)
        { var cost=CostAt(DefOf(World.CastleWall),level);
          for(int i=0;i<Res.Count && i<cost.Length;i++) r.Stock[i]+=cost[i]*1000L; }}
      SetBuilding(cell,default(Building));
    }
    Masons.Clear();
  }
  private void WriteRings(BinaryWriter w)
  {
    w.Write(Rings.Count);
    foreach(var ring in Rings)
    {
      w.Write(ring.Owner); w.Write(ring.Centre); w.Write(ring.Radius);
      w.Write(ring.Level); w.Write(ring.ReadyMs); w.Write(ring.GateOffset);
      w.Write(ring.Inside.Count); foreach(var c in ring.Inside) w.Write(c);
      w.Write(ring.Edges.Count); foreach(var (c,d) in ring.Edges) { w.Write(c); w.Write((byte) d); }
      w.Write(ring.Gates.Count); foreach(var g in ring.Gates) w.Write(g);
      w.Write(ring.Broken.Count); foreach(var b in ring.Broken) w.Write(b);
    }
  }
  private void ReadRings(BinaryReader r)
  {
    int count=r.ReadInt32();
    for(int i=0;i<count;i++)
    {
      var ring=new WallRing { Owner=r.ReadInt32(), Centre=r.ReadInt32(), Radius=r.ReadInt32(),
        Level=r.ReadInt32(), ReadyMs=ReadTime(r), GateOffset=r.ReadInt32() };
      int n=r.ReadInt32();
      for(int j=0;j<n;j++) ring.Inside.Add(r.ReadInt32());
      n=r.ReadInt32();
      for(int j=0;j<n;j++) ring.Edges.Add((r.ReadInt32(), r.ReadByte()));
      n=r.ReadInt32();
      for(int j=0;j<n;j++) ring.Gates.Add(r.ReadInt32());
      n=r.ReadInt32();
      for(int j=0;j<n;j++) ring.Broken.Add(r.ReadInt32());
      Rings.Add(ring);
    }
  }
  /// <summary>
  /// An army crosses a foreign wall: a wall battle starts at the plot, with
  /// the gate guards and the wall owner's idle armies there defending and
  /// the crossing army attacking. Returns false if the move is no wall fight.
  /// </summary>
  private bool WallFight(WorldArmy a, int from)
  {
    int cell=a.Cell;
    // A crossing cost of 0 or less means no foreign wall or no crossing at all, so no fight
    // starts.
    if(from<0 || WallCross(from,cell,a.Owner)<=0) return false;
    WallEdge(from,DirTo(from,cell),out WallRing ring,out int edge); int owner=ring.Owner;
    var defenders=new List<WorldArmy>();
    foreach(var w in Armies) if(w.Owner==owner && w.Cell==cell && !w.Marching && w.BattleId==0) defenders.Add(w);
    int guards=GateGuards(ring,edge);
    int force=a.Size+guards; foreach(var d in defenders) force+=d.Size;
    // Field size grows with the square root of the total force plus one per 40 men, held to
    // 10..21; a force of 100 gives 5+10+2=17.
    int size=Math.Max(10,Math.Min(21,5+(int) Math.Sqrt(force)+force/40));
    var wb=new WorldBattle { Id=nextBattleId++, Cell=cell, StartMs=TimeMs,
      Wall=true, WallEdge=edge, Gate=ring.IsGate(edge),
      Battle=new Battle(size,PlotKind.Door,CampOf(owner),(uint) Rand(int.MaxValue)+1),
      Defender=owner };
    wb.Battle.Weather=BattleWeatherAt(cell);
    // Maps ring level 1..20 onto archer level 1..3; level 20 gives 1+19*2/19=3, which WallArcher
    // then turns into era 5.
    var archer=WallArcher(1+(Math.Max(1,Math.Min(RingTop,ring.Level))-1)*2/19);
    // A facing straight along a row is turned to a slanted side.
    int facing=EdgeFacing(cell,from,true);
    // Row-aligned facings (R==0) become a slanted side, since the wall setup takes the row sign of
    // the facing.
    if(Hex.Directions[facing].R==0) facing=facing==0?5:2;
    wb.Battle.SetupWall(WallHp(ring,edge),archer,WallArchers(ring),Hex.Directions[facing].R);
    wb.Players.Add(owner);
    // The gate guards line up first, then the armies standing at the plot.
    var line=new List<(Army from, PawnDef)>();
    if(guards>0) { var wardens=new Army(-3,CampOf(owner),null,null); int era=EraOf(owner);
      for(int i=0;i<guards;i++) line.Add((wardens, PawnTable.Old(EraKind(owner,i%4),era))); }
    foreach(var d in defenders)
    { var army=Enlist(wb,d,true); var men=d.Muster();
      // Ranged men go up on the wall when it has archer posts.
      if(WallArchers(ring)>0)
      { var bows=men.FindAll(Battle.Ranged);
        if(bows.Count>0) { int placed=wb.Battle.PlaceOnWall(army,bows,false);
          // PlaceOnWall returns how many it posted, and only those first bows come off the ground
          // line.
          for(int i=0;i<placed;i++) men.Remove(bows[i]); } }
      foreach(var p in men) line.Add((army,p)); }
    PlaceRound(wb.Battle,line,1);
    var attackers=Enlist(wb,a,true);
    string scene = !ring.Closed ? "field4" : ring.IsGate(edge) ? "field6" : "field5";
    ArriveArmy(wb.Battle,attackers,a,facing,0,scene);
    Battles.Add(wb);
    return true;
  }
  /// <summary>
  /// Masons mend a broken wall piece once their time is up and no battle
  /// is at it; they are dropped if the owner has no ring any more.
  /// </summary>
  private void TickMasons()
  {
    for(int i=0;i<Masons.Count;i++)
    {
      var (wall,owner,at)=Masons[i];
      int c=wall/6,d=wall%6;
      if(TimeMs<at || BattleAt(c)!=null) continue;
      // Removing at i and stepping i back keeps the next mason from being skipped.
      Masons.RemoveAt(i--);
      var ring=RingOf(owner); if(ring==null) continue;
      int edge=ring.Edges.IndexOf((c,d));
      if(edge>=0 && ring.Broken.Remove(edge)) RecomputeWalls();
    }
  }
  /// <summary>
  /// A wall battle is over: if the defender held (or no side won) the wall
  /// stands; otherwise the piece breaks, the owner's masons are set to mend
  /// it if his policies allow, and the attackers march on to their goals.
  /// </summary>
  private void WallBattleEnd(WorldBattle wb,int winner,ref string text)
  {
    int cell=wb.Cell;
    // Looks first for the defender's ring whose stored edge still sits at the battle plot, in case
    // the ring was rebuilt; otherwise the defender's ring with an edge at that plot, at its first such edge.
    int wallEdge=wb.WallEdge;
    var ring=Rings.Find(r=>wb.WallEdge>=0 && wb.WallEdge<r.Edges.Count && r.Edges[wb.WallEdge].Item1==cell && r.Owner==wb.Defender)
      ?? Rings.Find(r=>r.Owner==wb.Defender && (wallEdge=r.Edges.FindIndex(e=>e.Item1==cell))>=0);
    string where=$"({Map.Col(cell)}, {Map.Row(cell)})";string kind=wb.Gate?"gate":"wall";
    // Winner -2 is treated as a draw, and the wall stands then too.
    if(wb.Battle.Winner==CampOf(wb.Defender) || wb.Battle.Winner==-2 || ring==null)
    { text=$"The {kind} at {where} held"; return; }
    ring.Broken.Add(wallEdge); RecomputeWalls();
    int masonMinutes=PolicyValue(ring.Owner,Policies.MasonsGuild);
    var (edgeCell,edgeDir)=ring.Edges[wallEdge];
    // Policy 1111 gives the mason delay in minutes; zero means no masons come.
    if(masonMinutes>0) Masons.Add((edgeCell*6+edgeDir,ring.Owner,TimeMs+masonMinutes*60*1000));
    string winnerName= winner>=0 ? Players[winner].Name : "Raiders";
    text=$"{winnerName} broke through the {kind} at {where}";
    foreach(var d in wb.Sides.Values)
      if(d.Owner!=ring.Owner && d.Size>0 && Armies.Contains(d) && d.Goal>=0 && d.Goal!=cell) Send(d,d.Goal);
  }
  private static int SinDeg(int deg) { deg=((deg%360)+360)%360; return deg<=90?Sin90[deg]:deg<=180?Sin90[180-deg]:deg<=270?-Sin90[deg-180]:-Sin90[360-deg]; }
  /// <summary>
  /// WindDir is in tenths of a degree and sines are scaled by 1000; the y part is also multiplied
  /// by 1155/1000 to make up for the row spacing of 866/1000 used in Covers.
  /// </summary>
  private void WindVector() { int a=WindDir/10; windX=WindSpeed*SinDeg(a+90)/1000; windY=WindSpeed*SinDeg(a)*1155/1000/1000; }
  /// <summary>Set the trade winds directly (tenths of a degree, tiles per second).</summary>
  public void SetWind(int dirTenths,int speed) { WindDir=windDirTarget=((dirTenths%3600)+3600)%3600; WindSpeed=windSpeedTarget=Math.Max(1,Math.Min(30,speed)); WindVector();
    foreach(var f in Fronts) { f.Vx=windX+f.DriftX; f.Vy=windY+f.DriftY; } }
  /// <summary>
  /// Xorshift on its own state keeps the weather off the main random stream. A zero state would
  /// stay zero.
  /// </summary>
  private int WRand(int n) { weatherRng^=weatherRng<<13; weatherRng^=weatherRng>>17; weatherRng^=weatherRng<<5; return (int) (weatherRng%(uint) n); }
  /// <summary>Sky grade per intensity: no cloud is clear, the lighter levels cloudy, heavier rain rain, a storm storm.</summary>
  public static Sky SkyOf(WeatherLevel l) { switch(l) { case WeatherLevel.Storm: return Sky.Storm; case WeatherLevel.None: return Sky.Clear; default: return l<WeatherLevel.Raining?Sky.Cloudy:Sky.Rain; } }
  public static string LevelName(WeatherLevel l) { switch(l) { case WeatherLevel.Storm: return "Heavy storm"; case WeatherLevel.HeavyRain: return "Heavy rain"; case WeatherLevel.Raining: return "Raining"; case WeatherLevel.LightRain: return "Light rain"; case WeatherLevel.Cloudy: return "Cloudy"; default: return "No cloud"; } }
  private bool Covers(WeatherFront f,int cell) { long dx=Map.Col(cell)*1000L-f.X,dy=(Map.Row(cell)*1000L-f.Y)*866L/1000L,r=f.Radius*1000L; return dx*dx+dy*dy<=r*r; }
  /// <summary>The sky over a plot: the worst of the fronts covering it.</summary>
  public Sky SkyAt(int cell) { if(!WeatherOn) return Sky.Cloudy; var best=Sky.Clear; foreach(var f in Fronts) if(f.Level>WeatherLevel.None && Rank(f.Kind)>Rank(best) && Covers(f,cell)) best=f.Kind; return best; }
  /// <summary>The strongest intensity of the fronts covering a plot.</summary>
  public WeatherLevel LevelAt(int cell)
  {
    var best=WeatherLevel.None;
    if(!WeatherOn) return best;
    foreach(var f in Fronts) if(f.Level>best && Covers(f,cell)) best=f.Level;
    return best;
  }
  /// <summary>A battle's sky. With the front model off a battle begins cloudy.</summary>
  public WeatherLevel BattleWeatherAt(int cell) { return WeatherOn ? LevelAt(cell) : WeatherLevel.Cloudy; }
  private static int Rank(Sky s) { return s==Sky.Clear?0:s==Sky.Cloudy?1:(int) s; }
  private void TickWeather()
  {
    if(!WeatherOn || TimeMs<nextWeatherMs) return;
    bool first=nextWeatherMs==0; nextWeatherMs=TimeMs+1000;
    if(TimeMs>=nextWindMs) { nextWindMs=TimeMs+900000+WRand(600000);
      windDirTarget=((WindDir+WRand(1801)-900)%3600+3600)%3600; windSpeedTarget=WindSpeedMin+WRand(WindSpeedMax-WindSpeedMin+1); }
    // The signed turn -1800..1799 takes the shorter way round; 3500 to 100 gives +200.
    int da=((windDirTarget-WindDir)%3600+5400)%3600-1800;
    if(da!=0) WindDir=((WindDir+Math.Max(-1,Math.Min(1,da)))%3600+3600)%3600;
    // Speed moves one step only in the first second of each ten, so about one per ten seconds.
    if(WindSpeed!=windSpeedTarget && TimeMs%10000<1000) WindSpeed+=WindSpeed<windSpeedTarget?1:-1;
    WindVector();
    for(int i=Fronts.Count-1;i>=0;i--)
    {
      var f=Fronts[i]; f.Vx=windX+f.DriftX; f.Vy=windY+f.DriftY; f.X+=f.Vx; f.Y+=f.Vy;
      // A front is dropped once its whole radius has drifted past any map edge.
      if(f.X<-f.Radius*1000 || f.Y<-f.Radius*1000 || f.X>(Map.Width+f.Radius)*1000 || f.Y>(Map.Height+f.Radius)*1000) { Fronts.RemoveAt(i); continue; }
      if(f.Level==WeatherLevel.None && TimeMs>=f.EndMs) { Fronts.RemoveAt(i); continue; }
      if(f.Level!=WeatherLevel.None && TimeMs>=f.NextMs) StepFront(f);
    }
    if(TimeMs>=nextFormMs) { nextFormMs=TimeMs+FormEveryMs;
      for(int y=0;y<Map.Height;y+=FormRegion) for(int x=0;x<Map.Width;x+=FormRegion)
        if(WRand(100)<FormChance)
        { int px=Math.Min(Map.Width-1,x+WRand(FormRegion))*1000,py=Math.Min(Map.Height-1,y+WRand(FormRegion))*1000;
          if(Crowded(px,py)) continue;
          var f=NewFront(px,py,WeatherLevel.Cloudy,RandomRadius());
          // On the first tick the initial clouds get staggered holds, so they don't all rain at
          // once.
          if(first) f.NextMs=TimeMs+WRand(CloudyHoldMaxMs); // spread the holds over a grey period
          Fronts.Add(f); } }
  }
  /// <summary>
  /// A spot with two fronts already within 8 tiles gets no new one.
  /// </summary>
  private bool Crowded(int x,int y) { int n=0; long limit=CrowdRadius*1000L; foreach(var f in Fronts) { long dx=f.X-x,dy=(f.Y-y)*866L/1000; if(dx*dx+dy*dy<=limit*limit) if(++n>=CrowdMax) return true; } return false; }
  /// <summary>
  /// Radius 3–5 at 80%, 6–8 at 15%, 9–12 at 5%.
  /// </summary>
  private int RandomRadius() { int pick=WRand(100); return pick<80?3+WRand(3):pick<95?6+WRand(3):9+WRand(4); }
  private WeatherFront NewFront(int x,int y,WeatherLevel level,int radius)
  {
    return new WeatherFront { Id=nextFrontId++, Level=level, Kind=SkyOf(level),
      Rising=level!=WeatherLevel.Storm, Radius=radius, X=x, Y=y, DriftX=WRand(3)-1, DriftY=WRand(3)-1,
      StartMs=TimeMs, EndMs=int.MaxValue,
      // A grey front holds 25 to 35 minutes; other levels step after 5 to 15.
      NextMs=TimeMs+(level==WeatherLevel.Cloudy ? CloudyHoldMinMs+WRand(CloudyHoldMaxMs-CloudyHoldMinMs) : StageMinMs+WRand(StageMaxMs-StageMinMs)) };
  }
  /// <summary>Climb or fall one intensity step; a storm always falls back.
  /// The next step comes 5 to 15 minutes later, and a front that clears is
  /// dropped a minute after.</summary>
  public void StepFront(WeatherFront f)
  {
    switch(f.Level)
    {
      default: return;
      case WeatherLevel.Cloudy: f.Level=f.Rising?WeatherLevel.LightRain:WeatherLevel.None; break;
      case WeatherLevel.LightRain: if(f.Rising && WRand(100)<LightToRaining) f.Level=WeatherLevel.Raining; else { f.Rising=false; f.Level=WeatherLevel.Cloudy; } break;
      case WeatherLevel.Raining: if(f.Rising && WRand(100)<RainingToHeavy) f.Level=WeatherLevel.HeavyRain; else { f.Rising=false; f.Level=WeatherLevel.LightRain; } break;
      case WeatherLevel.HeavyRain: if(f.Rising && WRand(100)<HeavyToStorm) f.Level=WeatherLevel.Storm; else { f.Rising=false; f.Level=WeatherLevel.Raining; } break;
      case WeatherLevel.Storm: f.Rising=false; f.Level=WeatherLevel.HeavyRain; break;
    }
    // A storm never rises further, so the next step always falls.
    if(f.Level==WeatherLevel.Storm) f.Rising=false;
    f.Kind=SkyOf(f.Level);
    f.NextMs=TimeMs+StageMinMs+WRand(StageMaxMs-StageMinMs);
    // A cleared front lingers a minute before the tick removes it.
    if(f.Level==WeatherLevel.None) f.EndMs=TimeMs+60000;
  }
  /// <summary>Test hook: put a front somewhere with a level and radius.</summary>
  public WeatherFront AddFront(int cell,WeatherLevel level,int radius)
  {
    var f=NewFront(Map.Col(cell)*1000,Map.Row(cell)*1000,level,radius);
    f.StartMs=TimeMs-60000; Fronts.Add(f); return f;
  }
  /// <summary>What each of the skies does in battle, for the weather screen.</summary>
  public static string SkyEffects(Sky s)
  {
    switch(s)
    {
      case Sky.Clear: return "Sunny: rangers and mages +10%, riders 10% faster";
      case Sky.Rain: return "Rain: rangers and mages -25%, machines -20%, riders 20% slower in the mud, barbarians +10%, knights take 10% less";
      case Sky.Storm: return "Storm: rangers and mages -40%, machines -30%, riders 30% slower, barbarians +15%, knights take 15% less, beasts and monsters +10%";
      default: return "Cloudy: nothing changes";
    }
  }
  }
}
