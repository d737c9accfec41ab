/*
 * Interactive drawing tools that turn picked points, typed numbers and keywords into circle, arc,
 * ellipse, point and text entities. Each tool collects its input step by step. Begin issues the
 * first prompt, OnPoint, OnNumber and OnKeyword advance the state held in the tool's fields, and
 * BuildPreview draws the pending result from that state and the cursor. A finished shape is added
 * through Ed.Commit and Done is set. Degenerate input leaves the state so that step can be
 * repeated. Text uses an asynchronous property box instead of further point prompts.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using VectorSlate.Core.Geometry;
using VectorSlate.Core.Model;
using VectorSlate.Core.Ops;
using G=VectorSlate.Core.Geometry.Geo;

namespace VectorSlate.App.Tools;

// ───────────────────────── Circle (3 modes) ─────────────────────────

public sealed class CircleTool : Tool {
    enum Mode { CenterRadius, TwoPoint, ThreePoint }
    /// <summary>
    /// _mode decides how _pts is read; _diameter makes the second input in centre mode a diameter
    /// instead of a radius.
    /// </summary>
    Mode _mode; bool _diameter;
    readonly List<V2> _pts = new();
    public override string Title => "Kreis";
    public override void Begin() => Ask("Mittelpunkt angeben",InputKind.Point,"3P","2P");
    public override void OnKeyword(string k){
        switch(k){
            case "3P": _mode=Mode.ThreePoint; Ask("Ersten Punkt auf dem Kreis",InputKind.Point); break;
            case "2P": _mode=Mode.TwoPoint; Ask("Ersten Endpunkt des Durchmessers",InputKind.Point); break;
            case "Durchmesser": _diameter=true; Ask("Durchmesser angeben",InputKind.Point,"Radius"); break;
            case "Radius": _diameter=false; Ask("Radius angeben",InputKind.Point,"Durchmesser"); break;
        }
    }
    /// <summary>
    /// Only in centre mode after the centre is picked: the typed value becomes the radius, halved
    /// in diameter mode, so 10 gives r=5; zero or negative values are refused with a message and
    /// the tool keeps waiting.
    /// </summary>
    public override void OnNumber(double v){
        if(_mode==Mode.CenterRadius && _pts.Count==1){
            double ra=_diameter ? v/2 : v;
            if(ra<=0) Ed.Say("Der Radius muss größer als 0 sein.",true);
            else Make(new CircleEnt(_pts[0],ra));
        } else base.OnNumber(v);
    }
    void Make(CircleEnt c) { Ed.Commit("Kreis",()=>Add(c)); Done=true; }
    /// <summary>
    /// The point is stored before the switch, so each branch's _pts.Count already includes it.
    /// </summary>
    public override void OnPoint(V2 p){
        _pts.Add(p);
        switch(_mode){
            // On the second pick, the distance to the centre is the radius, or the diameter when
            // _diameter is set: centre (0,0) and pick (3,4) give r=5 or 2.5; a pick on the centre
            // is dropped so the step repeats.
            case Mode.CenterRadius:
                if(_pts.Count==1) { Base=p; Ask(_diameter?"Durchmesser angeben":"Radius angeben",InputKind.Point,_diameter?"Radius":"Durchmesser"); }
                else { double rr=p.DistanceTo(_pts[0])/(_diameter?2:1); if(rr>Geo.Eps) Make(new CircleEnt(_pts[0],rr)); else _pts.RemoveAt(1); }
                break;
            // The two picks are the ends of a diameter: (0,0) and (6,0) give centre (3,0) and
            // radius 3; a coincident second pick is discarded.
            case Mode.TwoPoint:
                if(_pts.Count==1) { Base=p; Ask("Zweiten Endpunkt des Durchmessers",InputKind.Point); }
                else if(!p.Near(_pts[0])) Make(new CircleEnt((_pts[0]+p)/2,p.DistanceTo(_pts[0])/2)); else _pts.RemoveAt(1);
                break;
            // Collinear points make Circle3 fail; only the third point is dropped, so just that
            // pick is asked for again.
            case Mode.ThreePoint:
                if(_pts.Count<3) Ask(_pts.Count==1?"Zweiten Punkt auf dem Kreis":"Dritten Punkt auf dem Kreis",InputKind.Point);
                else if(Geo.Circle3(_pts[0],_pts[1],_pts[2],out var oc,out var orad)) Make(new CircleEnt(oc,orad));
                else { _pts.RemoveAt(2); Ed.Say("Die Punkte liegen auf einer Geraden.",true); }
                break;
        }
    }
    /// <summary>
    /// Mirrors OnPoint with the cursor as the missing last input; nothing is drawn before the first
    /// point or for a near-zero radius.
    /// </summary>
    public override void BuildPreview(Preview pv,V2 cursor){
        switch(_mode){
            case Mode.CenterRadius:
                if(_pts.Count==1) { double r=cursor.DistanceTo(_pts[0])/(_diameter?2:1); if(r>Geo.Eps) pv.Entities.Add(new CircleEnt(_pts[0],r)); pv.Guides.Add((_pts[0],cursor)); }
                break;
            case Mode.TwoPoint:
                if(_pts.Count==1 && !cursor.Near(_pts[0])) pv.Entities.Add(new CircleEnt((_pts[0]+cursor)/2,cursor.DistanceTo(_pts[0])/2));
                break;
            case Mode.ThreePoint:
                if(_pts.Count==2 && Geo.Circle3(_pts[0],_pts[1],cursor,out var oc,out var orad)) pv.Entities.Add(new CircleEnt(oc,orad));
                break;
        }
    }
    /// <summary>
    /// Shows the raw cursor distance, which is the radius or the diameter depending on _diameter,
    /// as a click would use it.
    /// </summary>
    public override string Dynamic(V2 cursor)=>_mode==Mode.CenterRadius && _pts.Count==1 ? ((_diameter?"Ø ":"R ")+CoordInput.Fmt(cursor.DistanceTo(_pts[0])*1,2)) : base.Dynamic(cursor);
}

// ───────────────────────── Arc ─────────────────────────

public sealed class ArcTool : Tool {
    // Modes: default 3-point (start, second point ON the arc, end); center mode with keyword "Mitte".
    readonly List<V2> _pts=new(); bool _center;
    public override string Title=>"Bogen";
    public override void Begin()=>Ask("Startpunkt des Bogens angeben",InputKind.Point,"Mitte");
    /// <summary>
    /// The keyword is honoured only before any point is picked.
    /// </summary>
    public override void OnKeyword(string k){ if(k=="Mitte" && _pts.Count==0){_center=true; Ask("Mittelpunkt des Bogens angeben",InputKind.Point);} }
    /// <summary>
    /// Returns null when no arc can be formed. In centre mode the radius comes from the start point
    /// and the last point supplies only the end angle; both angles are normalised and the arc runs
    /// counter-clockwise from start to end.
    /// </summary>
    ArcEnt? Make(V2 last){
        if(_center){
            if(_pts.Count<2) return null;
            V2 c=_pts[0]; double r=_pts[1].DistanceTo(c); if(r<Geo.Eps) return null;
            return new ArcEnt(c,r,Geo.Norm((_pts[1]-c).Angle),Geo.Norm((last-c).Angle));   // CCW sweep from start to end
        } else {
            if(_pts.Count<2) return null;
            return ArcEnt.ArcThrough(_pts[0],_pts[1],last);
        }
    }
    public override void OnPoint(V2 p){
        // In centre mode a start point on the centre gives no radius and is asked again.
        if(_center && _pts.Count==1 && p.Near(_pts[0],Geo.Eps)){ Ed.Say("Der Startpunkt darf nicht auf dem Mittelpunkt liegen.",true); return; }
        if(_pts.Count<2){ _pts.Add(p); Base=p;
            if(_center) Ask(_pts.Count==1?"Startpunkt angeben":"Endpunkt angeben (gegen den Uhrzeigersinn)",InputKind.Point);
            else Ask(_pts.Count==1?"Zweiten Punkt des Bogens angeben":"Endpunkt des Bogens angeben",InputKind.Point);
            // After the start point in centre mode, Base goes back to the centre, from which the
            // end angle is measured.
            if(_center && _pts.Count==2) Base=_pts[0];
            return; }
        var arc=Make(p);
        // On failure the collected points are kept, so another end point can be tried.
        if(arc==null){Ed.Say("Kein Bogen möglich (Punkte auf einer Geraden).",true);return;}
        Ed.Commit("Bogen",()=>Add(arc)); Done=true;
    }
    public override void BuildPreview(Preview pv,V2 cursor){
        if(_pts.Count==2) { var a=Make(cursor); if(a!=null) pv.Entities.Add(a); }
        else if(_pts.Count==1) pv.Guides.Add((_pts[0],cursor));
    }
}

// ───────────────────────── Ellipse ─────────────────────────

public sealed class EllipseTool : Tool {
    V2? _c, _axis;
    public override string Title=>"Ellipse";
    public override void Begin()=>Ask("Mittelpunkt der Ellipse angeben",InputKind.Point);
    /// <summary>
    /// The third point counts only through its perpendicular distance from the first axis line,
    /// which becomes the half-length of the second axis.
    /// </summary>
    EllipseEnt? Make(V2 p){
        if(_c is not {} c || _axis is not {} a) return null;
        V2 u=a-c; if(u.Length<Geo.Eps) return null;
        V2 nrm=(p-c); var other=Math.Abs(nrm.Dot(u.Perp.Normalized()));
        return MakeWith(c,u,other);
    }
    /// <summary>
    /// Keeps Ratio at most 1 by making the longer axis Major: axis (4,0) with other=2 gives Major
    /// (4,0), Ratio 0.5; other=8 gives a perpendicular Major of length 8, Ratio 0.5.
    /// </summary>
    static EllipseEnt? MakeWith(V2 c,V2 major,double other)
        => other<Geo.Eps ? null : other> major.Length ? new EllipseEnt{C=c,Major=major.Perp.Normalized()*other,Ratio=major.Length/other}
                                                       : new EllipseEnt{C=c,Major=major,Ratio=other/major.Length};
    /// <summary>
    /// With centre and axis set, a typed number is the second half-axis; values below Geo.Eps,
    /// negatives included, are ignored without a message.
    /// </summary>
    public override void OnNumber(double v) {
        if(_c is {} c && _axis is {} a) {
            if(MakeWith(c,a-c,v) is {} e) { Ed.Commit("Ellipse",()=>Add(e)); Done=true; }
        } else base.OnNumber(v);
    }
    public override void OnPoint(V2 p){
        // An axis end on the centre is ignored without a message.
        if(_c==null){ _c=p; Base=p; Ask("Endpunkt der ersten Achse angeben",InputKind.Point); }
        else if(_axis==null){ if(!p.Near(_c.Value)){ _axis=p; Ask("Halbe Länge der zweiten Achse angeben",InputKind.Point); } }
        else { var e=Make(p); if(e==null)return; Ed.Commit("Ellipse",()=>Add(e)); Done=true; }
    }
    public override void BuildPreview(Preview pv,V2 cursor){
        if(_c is {} c) { if(_axis is null) pv.Guides.Add((c,cursor)); }
        if(Make(cursor) is {} e) pv.Entities.Add(e);
    }
}

// ───────────────────────── Point ─────────────────────────

public sealed class PointTool : Tool {
    public override string Title=>"Punkt";
    public override void Begin()=>Ask("Punkt angeben",InputKind.Point);
    /// <summary>
    /// Each pick commits one point; this method does not set Done.
    /// </summary>
    public override void OnPoint(V2 p) => Ed.Commit("Punkt",()=>Add(new PointEnt(p)));
}

// ───────────────────────── Text (property box) ─────────────────────────

public sealed class TextTool : Tool {
    readonly TextEnt? _edit;
    public override string Title=>"Text";
    public TextTool(TextEnt? edit=null) => _edit=edit;
    public override void Begin(){
        // Edit mode skips point input and opens the box at the entity's position; the task is not
        // awaited, so Begin returns at once.
        if(_edit!=null) { Expect=InputKind.None; _=EditAsync(_edit.P); }
        else Ask("Einfügepunkt des Textes angeben",InputKind.Point);
    }
    public override void OnPoint(V2 p){ Expect=InputKind.None; Prompt="Text eingeben …"; _=EditAsync(p); }
    /// <summary>
    /// Prefills the box from the edited entity or from the document defaults; rotation is shown in
    /// degrees but stored in radians.
    /// </summary>
    async Task EditAsync(V2 p){
        if(Ed.Ui==null){ Done=true; return; } // needs the property box
        var init=_edit;
        var r=await Ed.Ui.EditTextAsync(init==null?"Text einfügen":"Text bearbeiten",init?.Value??"",init?.Height??Doc.TextHeight,G.Deg(init?.Rotation??0),init?.Align??TextAlign.Left);
        // If the tool was ended while the box was open, nothing is committed.
        if(Done) return;
        // A cancelled box or blank text ends the tool without a change. New text also sets
        // Doc.TextHeight, so later texts and the preview start from that height.
        if(r!=null && r.Value.text.Trim().Length>0){
            if(init!=null) Ed.Commit("Text ändern",()=>{init.Value=r.Value.text;init.Height=r.Value.height;init.Rotation=G.Rad(r.Value.rotDeg);init.Align=r.Value.align;});
            else { Doc.TextHeight=r.Value.height; Ed.Commit("Text",()=>Add(new TextEnt{P=p,Value=r.Value.text,Height=r.Value.height,Rotation=G.Rad(r.Value.rotDeg),Align=r.Value.align})); }
        }
        Done=true; Ed.AfterStep();
    }
    /// <summary>
    /// While the box is open, a placeholder text at the cursor with the default height is shown.
    /// </summary>
    public override void BuildPreview(Preview pv,V2 cursor){ if(Expect==InputKind.None) pv.Entities.Add(new TextEnt{P=cursor,Value="Text",Height=Doc.TextHeight}); }
}
