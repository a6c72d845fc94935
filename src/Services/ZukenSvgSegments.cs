/*
 * Reads net-segment polylines from an exported SVG, keyed by the number in a preceding
 * "kbl-id:ID_BNS<n>" comment. It then uses them to replace the points of curved source segments.
 * Read applies all ancestor transforms and flattens each shape to points. Resolve works one sheet
 * at a time. It matches each exported polyline to its source segment in either direction and
 * estimates the sheet's offset from the medians of the endpoint differences, with Y flipped. It
 * accepts a shifted curve only when its ends land within ExportToleranceMm of the source ends.
 */
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Media;
using System.Xml;
using System.Xml.Linq;
using IxdeLor.Models;
namespace IxdeLor.Services;
internal static class ZukenSvgSegments {
 internal const double ExportToleranceMm = .002;
 public static Dictionary<int,List<Point2D>> Read(string file){
  // The DTD is ignored and no resolver is set, so external entities are not fetched.
  var settings=new XmlReaderSettings{DtdProcessing=DtdProcessing.Ignore,XmlResolver=null};
  using var reader=XmlReader.Create(file,settings);var document=XDocument.Load(reader);var result=new Dictionary<int,List<Point2D>>();
  foreach(var comment in document.DescendantNodes().OfType<XComment>()){
   var match=Regex.Match(comment.Value,"^kbl-id:ID_BNS(\\d+)$");if(!match.Success)continue;
   // Only the first element after the comment is used. N throws InvalidDataException naming any
   // missing coordinate attribute.
   var element=comment.NodesAfterSelf().OfType<XElement>().FirstOrDefault();double N(string name)=>double.Parse((string?)element!.Attribute(name)??throw new InvalidDataException(name),CultureInfo.InvariantCulture);
   // A path is parsed from its d attribute as WPF path markup. A line needs all four coordinates.
   // Any other element throws.
   if(element==null)continue;Geometry geometry;if(element.Name.LocalName=="path")geometry=Geometry.Parse(((string?)element.Attribute("d")??""));else if(element.Name.LocalName=="line")geometry=new LineGeometry(new Point(N("x1"),N("y1")),new Point(N("x2"),N("y2")));else throw new InvalidDataException("Unsupported SVG net segment element "+element.Name.LocalName+".");
   // AncestorsAndSelf runs from the element outward and Append applies each matrix after the
   // previous one, so the element's own transform applies first and outer groups apply later.
   // Cloning keeps the transform off the parsed geometry.
   var matrix=Matrix.Identity;foreach(var ancestor in element.AncestorsAndSelf()){var transform=ancestor.Attribute("transform");if(transform!=null)matrix.Append(ZukenSvgDrawing.ParseTransform(transform.Value));}geometry=geometry.Clone();geometry.Transform=new MatrixTransform(matrix);var flattened=geometry.GetFlattenedPathGeometry(.0001,ToleranceType.Absolute);
   // Exactly one open figure is required. Its start point comes first, followed by every flattened
   // point.
   if(flattened.Figures.Count!=1||flattened.Figures[0].IsClosed)throw new InvalidDataException("A source net segment must be one open path.");var figure=flattened.Figures[0];var points=new List<Point2D>{new(figure.StartPoint.X,figure.StartPoint.Y)};
   foreach(var segment in figure.Segments){if(segment is PolyLineSegment polyLine)points.AddRange(polyLine.Points.Select(v=>new Point2D(v.X,v.Y)));else if(segment is LineSegment line)points.Add(new Point2D(line.Point.X,line.Point.Y));else throw new InvalidDataException("Unflattened SVG net segment.");}
   // A repeated id throws instead of overwriting the earlier segment.
   var id=int.Parse(match.Groups[1].Value,CultureInfo.InvariantCulture);if(!result.TryAdd(id,points))throw new InvalidDataException($"Duplicate SVG net segment identity {id}.");
  }
  return result;
 }
 public static void Resolve(IReadOnlyList<ZukenSourceSegment> segments,IReadOnlyDictionary<int,List<Point2D>> exported){
  // Compares chord vectors rather than positions, with the first chord's Y negated, so the result
  // does not depend on the sheet offset.
  static double VectorError(Point2D sa,Point2D sb,Point2D x,Point2D y)=>new Point2D(sb.X-sa.X,sa.Y-sb.Y).DistanceTo(new Point2D(y.X-x.X,y.Y-x.Y));
  // Takes the upper middle for even counts: [1,2,3,4] gives 3. The caller guarantees at least two
  // values.
  static double Median(IEnumerable<double> values){var sorted=values.OrderBy(v=>v).ToArray();return sorted[sorted.Length/2];}
  foreach(var group in segments.GroupBy(s=>s.SheetId)){
   // Keeps only segments with at least two points in both the source and the export.
   var pairs=group.Where(s=>s.Points.Count>=2&&exported.TryGetValue(s.Id,out var points)&&points.Count>=2).Select(s=>(Source:s,Exported:exported[s.Id])).ToList();
   if(pairs.Count==0)continue;var signedDeltas=new List<Point2D>();var oriented=new Dictionary<int,List<Point2D>>();
   // The direction with the smaller chord error is used, and a pair is skipped when both exceed
   // 0.004. Example: exported start (10,5) and source start (12,-3) give the delta (2,2).
   foreach(var pair in pairs){var points=pair.Exported;var sa=pair.Source.Points[0];var sb=pair.Source.Points[^1];var direct=VectorError(points[0],points[^1],sa,sb);var reverse=VectorError(points[^1],points[0],sa,sb);if(Math.Min(direct,reverse)>.004)continue;var orientedPoints=direct<=reverse?points:points.AsEnumerable().Reverse().ToList();oriented[pair.Source.Id]=orientedPoints;signedDeltas.Add(new(sa.X-orientedPoints[0].X,sa.Y+orientedPoints[0].Y));signedDeltas.Add(new(sb.X-orientedPoints[^1].X,sb.Y+orientedPoints[^1].Y));}
   if(signedDeltas.Count==0)continue;var dx=Median(signedDeltas.Select(p=>p.X));var dy=Median(signedDeltas.Select(p=>p.Y));
   // Only curves are replaced; straight segments only help fix the offset.
   foreach(var pair in pairs.Where(p=>p.Source.IsCurve)){
    // Applies the medians: with dx=2 and dy=2, exported (10,5) moves to (12,-3).
    if(!oriented.TryGetValue(pair.Source.Id,out var exact))continue;var moved=exact.Select(v=>new Point2D(v.X+dx,dy-v.Y)).ToList();var err=Math.Max(moved[0].DistanceTo(pair.Source.Points[0]),moved[^1].DistanceTo(pair.Source.Points[^1]));
    // The ends are set exactly to the source ends so they match the source exactly. The measured
    // error is kept in ExportEndpointErrorMm.
    if(err>ExportToleranceMm)continue;moved[0]=pair.Source.Points[0];moved[^1]=pair.Source.Points[^1];pair.Source.Points=moved;pair.Source.Supported=true;pair.Source.ExportEndpointErrorMm=err;
   }
  }
 }
}
