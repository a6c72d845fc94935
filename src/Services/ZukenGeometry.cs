/*
 * Converts Zuken source coordinates into canvas points, measuring X from a left edge and flipping
 * Y down from a top edge. Transform drops consecutive repeated points. Chain joins polylines end
 * to end into one path between two points and returns an empty list when the route is missing or
 * ambiguous. Match instead picks the single whole path whose ends fit both points within a
 * tolerance.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using IxdeLor.Models;

namespace IxdeLor.Services;

internal static class ZukenGeometry
{
    /// <summary>
    /// There are 72 points per inch and 25.4 mm per inch, so 1 mm is about 2.835 points.
    /// </summary>
    public const double PointsPerMm=72.0/25.4;
    public const double CurveToleranceMm=0.01;
    public const double JoinTolerancePoints=0.0000001;
    /// <summary>
    /// Surrounding spaces and case are ignored, so " inch " gives 25.4; any other unit throws.
    /// </summary>
    public static double MillimetresPerUnit(string unit)=>unit.Trim().ToUpperInvariant() switch{"MM"=>1,"INCH"=>25.4,"ZMM"=>0.1,_=>throw new InvalidDataException($"Unsupported or unreadable Zuken measurement unit '{unit}'.")};
    /// <summary>
    /// Y is mirrored: with topMm 100, a source Y of 90 lands 10 mm down, at about 28.35 points.
    /// </summary>
    public static Point2D ToCanvas(Point2D mm,double leftMm,double topMm)=>Finite(mm)?new(((mm.X-leftMm)*PointsPerMm),((topMm-mm.Y)*PointsPerMm)):throw new InvalidDataException("Non-finite source coordinate.");
    public static bool Finite(Point2D p)=>double.IsFinite(p.X)&&double.IsFinite(p.Y);
    public static double Length(IReadOnlyList<Point2D> points)=>Enumerable.Range(0,Math.Max(0,points.Count-1)).Sum(i=>points[i].DistanceTo(points[i+1]));
    public static List<Point2D> Transform(double[] xs,double[] ys,double leftMm,double topMm){if(xs.Length!=ys.Length)throw new InvalidDataException("Source coordinate arrays have different lengths.");var r=new List<Point2D>();for(var i=0;i<xs.Length;i++){var p=ToCanvas(new Point2D(xs[i],ys[i]),leftMm,topMm);if(r.Count==0||r[^1].X!=p.X||r[^1].Y!=p.Y)r.Add(p);}return r;}
    public static List<Point2D> Chain(IReadOnlyList<List<Point2D>> polylines,Point2D start,Point2D end){if(!Finite(start)||!Finite(end))return new();
        var nodes=new List<Point2D>();var edges=new Dictionary<int,List<(int node,int index,bool reverse)>>();
        // An endpoint within JoinTolerancePoints of an existing node reuses the first such node.
        int N(Point2D p){var i=nodes.FindIndex(n=>n.DistanceTo(p)<=JoinTolerancePoints);if(i>=0)return i;nodes.Add(p);return nodes.Count-1;}
        void E(int a,int b,int index,bool reverse){if(!edges.TryGetValue(a,out var v))edges[a]=v=new();v.Add((b,index,reverse));}
        // Each polyline becomes an edge in both directions, and the reverse flag marks the
        // direction read backwards. One short or non-finite polyline empties the whole result.
        for(var k=0;k<polylines.Count;k++){var p=polylines[k];if(p.Count<2||p.Any(q=>!Finite(q)))return new();var a=N(p[0]);var b=N(p[^1]);E(a,b,k,false);E(b,a,k,true);}
        var s=nodes.FindIndex(p=>p.DistanceTo(start)<=JoinTolerancePoints);var d=nodes.FindIndex(p=>p.DistanceTo(end)<=JoinTolerancePoints);if(s<0||d<0||s==d)return new();
        var previous=new Dictionary<int,(int node,int index,bool reverse)>();var seen=new HashSet<int>{s};var queue=new Queue<int>();queue.Enqueue(s);var unique=true;
        // Skipping the edge that reached n stops the search from bouncing straight back. Reaching
        // any node twice, through a loop or parallel polylines anywhere reachable from the start,
        // marks the route ambiguous.
        while(queue.Count>0){var n=queue.Dequeue();if(!edges.TryGetValue(n,out var next))continue;foreach(var e in next){if(previous.TryGetValue(n,out var before)&&before.index==e.index)continue;if(!seen.Add(e.node)){unique=false;continue;}previous[e.node]=(n,e.index,e.reverse);queue.Enqueue(e.node);}} 
        if(!unique||!seen.Contains(d))return new();
        var chosen=new List<(int index,bool reverse)>();for(var n=d;n!=s;){chosen.Add((previous[n].index,previous[n].reverse));n=previous[n].node;}chosen.Reverse();
        var result=new List<Point2D>();
        // After the first piece, each piece's first point is skipped because it is the joint
        // already added.
        foreach(var (index,reverse) in chosen){var part=reverse?polylines[index].AsEnumerable().Reverse():polylines[index].AsEnumerable();foreach(var p in part.Skip(result.Count==0?0:1)){if(result.Count==0||result[^1].X!=p.X||result[^1].Y!=p.Y)result.Add(p);}}return result;}

    /// <summary>
    /// Returns null when no path or several paths match, or when one path fits in both directions.
    /// A single match is copied and oriented from start to end.
    /// </summary>
    public static List<Point2D>? Match(IReadOnlyList<List<Point2D>> paths,Point2D start,Point2D end,double tolerance){if(!double.IsFinite(tolerance)||tolerance<0)throw new ArgumentOutOfRangeException(nameof(tolerance));var matches=new List<List<Point2D>>();foreach(var path in paths.Where(p=>p.Count>=2&&p.All(Finite))){var forward=path[0].DistanceTo(start)<=tolerance&&path[^1].DistanceTo(end)<=tolerance;var reversed=path[^1].DistanceTo(start)<=tolerance&&path[0].DistanceTo(end)<=tolerance;if(!forward&&!reversed)continue;if(forward&&reversed)return null;matches.Add(forward?new(path):path.AsEnumerable().Reverse().ToList());}return matches.Count==1?matches[0]:null;}
}
