/*
 * Converts modern KiCad .kicad_sch schematics into SchematicData. Read and ReadProject load the
 * bytes, capped at 30,000,000 in total and decoded as strict UTF-8, and Parse walks the
 * S-expression tree. Placed symbols are expanded from embedded library definitions into pins and
 * artwork, while sheets, labels, loose graphics and no-connect marks become symbols or text
 * annotations. ImportWires then rebuilds the wire segments as a graph whose routes join pins and
 * newly created route nodes. Read and ReadProject pass each parsed result through UseNativeStyle,
 * which scales every coordinate, swaps recognized parts for native symbol types and bends wires so
 * they still meet the moved pins.
 */
using System.Globalization;
using System.Text;
using IxdeLor.Models;
using IxdeLor.ViewModels;
using System.IO;

namespace IxdeLor.Services;

public static class KiCadSchematicImporter
{
    /// <summary>
    /// Converts file millimetres to points at 72 points per inch and 25.4 mm per inch, so 1 mm
    /// becomes about 2.835 points. Parse multiplies every file coordinate by this factor, and
    /// ImportWires divides by it to get back to file units.
    /// </summary>
    public const double PointsPerMM=72.0/25.4;
    /// <summary>
    /// Uniform factor that UseNativeStyle multiplies into every symbol, wire, splice and text
    /// coordinate after parsing.
    /// </summary>
    public static readonly double NativeLayoutScale=2.7777777777777772;
    /// <summary>
    /// Custom-property keys that tag where each created symbol came from. UseNativeStyle and
    /// NativeSymbol branch on them, so a symbol's handling changes if its tag is renamed.
    /// </summary>
    private const string LibraryKey="KiCad library", RouteNodeKey="KiCad route node", NoConnectKey="KiCad no-connect", SheetFileKey="KiCad sheet file", PowerNetKey="KiCad power net", GraphicsKey="KiCad graphics";

    /// <summary>
    /// True for the junction and test-point nodes that ImportWires creates at wire ends and branch
    /// points, which have no counterpart symbol in the file.
    /// </summary>
    public static bool IsRouteNode(SymbolInstance symbol)=>symbol.CustomProperties.ContainsKey(RouteNodeKey);

    /// <summary>
    /// Outcome of importing one sheet: the model, the sheet name, the sorted warning texts and the
    /// count of real placed symbols.
    /// </summary>
    public sealed class Result
    {
        public IxdeLor.Models.SchematicData Data { get; set; } = new();
        public string Name { get; set; } = "";
        /// <summary>
        /// Set from the symbol list before sheet blocks, no-connect marks, decoration graphics and
        /// route nodes are added, so it counts only placed library symbols.
        /// </summary>
        public int SymbolCount { get; set; }
        public List<string> Warnings { get; set; } = [];
    }
    /// <summary>
    /// Imports a single sheet. allowHierarchy stays false here, so a file that contains sheet
    /// blocks is rejected and must be opened through ReadProject instead.
    /// </summary>
    public static Result Read(string path)
    {
        byte[] bytes=File.ReadAllBytes(path);
        // The size check runs before decoding, so an oversized file fails without its text ever
        // being built.
        if(bytes.Length>30_000_000)throw new KiCadImportException("Choose a UTF-8 KiCad schematic smaller than 30 MB.");
        return UseNativeStyle(Parse(DecodeUtf8(bytes),Path.GetFileNameWithoutExtension(path)));
    }
    /// <summary>
    /// Groups every sheet of a hierarchical project in depth-first order, with the root sheet
    /// first.
    /// </summary>
    public sealed class ProjectResult
    {
        public List<Result> Sheets { get; } = [];
        public string Name { get; set; } = "";
        /// <summary>
        /// Rebuilt on every read as a distinct, ordinally sorted list, so adding to the returned
        /// list has no effect; warnings must be added to a sheet's own list.
        /// </summary>
        public List<string> Warnings=>Sheets.SelectMany(s=>s.Warnings).Distinct(StringComparer.Ordinal).OrderBy(w=>w,StringComparer.Ordinal).ToList();
        public int SymbolCount=>Sheets.Sum(s=>s.SymbolCount);
        public int WireCount=>Sheets.Sum(s=>s.Data.Wires.Count);
    }
    /// <summary>
    /// Imports a root schematic and every child sheet it references, recursively. A .kicad_pro path
    /// is redirected to the .kicad_sch beside it with the same name, and the root's folder becomes
    /// the boundary that child files must stay inside.
    /// </summary>
    public static ProjectResult ReadProject(string path)
    {
        string selected=string.Equals(Path.GetExtension(path),".kicad_pro",StringComparison.OrdinalIgnoreCase)?Path.ChangeExtension(path,".kicad_sch"):path;
        selected=Path.GetFullPath(selected);
        var result=new ProjectResult{Name=Path.GetFileNameWithoutExtension(selected)};
        long totalBytes=0;
        // totalBytes is passed by reference so the 30,000,000-byte cap applies to the sum over all
        // sheets, not to each sheet on its own.
        ReadHierarchicalSheet(selected,result.Name,null,new HashSet<string>(StringComparer.OrdinalIgnoreCase),Path.GetDirectoryName(selected)??"",result,ref totalBytes);
        // The note goes only on the root sheet's stored list; the Warnings property then merges it
        // with the other sheets' warnings.
        if(result.Sheets.Count>1)result.Sheets[0].Warnings.Add("Hierarchical sheets are imported as separate editable sheets. Sheet ports and cross-sheet net names are retained, but IxdeLor does not yet resolve electrical connectivity across sheets.");
        return result;
    }
    /// <summary>
    /// Strict decoding: throwOnInvalidBytes is true, so any malformed UTF-8 sequence raises
    /// DecoderFallbackException, which is turned into an import error instead of silently producing
    /// replacement characters.
    /// </summary>
    private static string DecodeUtf8(byte[] bytes)
    {
        try{return new UTF8Encoding(false,true).GetString(bytes);}
        catch(DecoderFallbackException){throw new KiCadImportException("The project must be UTF-8 and smaller than 30 MB.");}
    }
    /// <summary>
    /// Builds one sheet's model from its text. instancePath picks the per-instance reference
    /// designator out of each symbol's instances block when the sheet is one instance inside a
    /// hierarchy. The returned coordinates are in points and have not yet been restyled.
    /// </summary>
    public static Result Parse(string text,string name="KiCad Import",bool allowHierarchy=false,string? instancePath=null)
    {
        var root=new SExpressionParser(text).Parse();
        if(root.Tag!="kicad_sch")throw new KiCadImportException("This is not a modern KiCad schematic. Open legacy .sch files in KiCad and save them as .kicad_sch first.");
        // Buses and bus entries are always rejected; sheet blocks are accepted only when
        // allowHierarchy is true.
        foreach((string tag,string label) in new[]{("sheet","hierarchical sheets"),("bus","buses"),("bus_entry","bus entries")})
            if(root.Children(tag).Any()&&!(tag=="sheet"&&allowHierarchy))
            throw new KiCadImportException("This schematic contains "+label+". Import currently supports individual sheets with ordinary wires. Open a leaf .kicad_sch without buses; hierarchical and bus connectivity are not yet supported.");

        var data=new SchematicData();
        var warnings=new HashSet<string>(StringComparer.Ordinal);
        var libraries=new Dictionary<string,SExpression>(StringComparer.Ordinal);
        // Embedded library definitions are keyed by their full name, and a later definition with
        // the same name replaces an earlier one.
        foreach(var symbol in root.Child("lib_symbols")?.Children("symbol")??[])libraries[symbol.Value(1)]=symbol;
        var paper=root.Child("paper");
        string paperType=paper?.Value(1)??"A4";
        data.SheetSize=MapPaper(paperType);
        // Landscape is assumed unless the paper node carries a portrait atom.
        data.SheetOrientation=paper!=null&&paper.Atoms.Contains("portrait")?SheetOrientation.Portrait:SheetOrientation.Landscape;
        var titleBlock=root.Child("title_block");
        if(titleBlock!=null)
        {
            data.TitleBlockData.ProjectName=titleBlock.Child("title")?.Value(1)??name;
            data.TitleBlockData.Revision=titleBlock.Child("rev")?.Value(1)??"";
        }
        if(paperType=="User")warnings.Add("Custom paper size was converted to A4; use Sheet Properties to adjust it.");

        // Resolves a library id through its extends chain. The result is the derived definition's
        // own items followed by only the parent's symbol bodies, so if B extends A, B keeps its
        // properties and flags and gains A's drawing units. visited holds the ids already on the
        // chain, so a cycle or a missing parent throws instead of recursing forever.
        SExpression Expand(string id,HashSet<string>? visited=null)
        {
            visited??=new(StringComparer.Ordinal);
            if(visited.Contains(id)|| !libraries.TryGetValue(id,out var definition))throw new KiCadImportException("Missing or cyclic embedded symbol definition: "+id+". Re-save the schematic in KiCad with its symbols available.");
            string? parent=definition.Child("extends")?.Value(1);
            if(parent==null)return definition;
            // A new set is made for each step so the caller's set is left unchanged.
            var next=new HashSet<string>(visited,StringComparer.Ordinal){id};
            var inherited=Expand(parent,next);
            return SExpression.List([..definition.Items, ..inherited.Items.Where(i=>i.Tag=="symbol")]);
        }
        var symbols=root.Children("symbol").ToArray();
        foreach(var symbol in symbols)
        {
            // lib_id is preferred; the symbol's first value is the fallback name.
            string library=symbol.Child("lib_id")?.Value(1)??symbol.Value(1);
            var expanded=Expand(library);
            var position=symbol.RequiredPoint("at");
            // The third number of the at node is the placement angle in degrees, and 0 is used
            // when it is absent.
            double rotation=symbol.Child("at")?.Number(3)??0;
            int unit=(int)(symbol.Child("unit")?.Number(1)??1);
            int convert=(int)(symbol.Child("convert")?.Number(1)??1);
            string? mirror=symbol.Child("mirror")?.Value(1);
            // Maps a point in the symbol's own space to sheet points relative to the symbol
            // origin. The Y axis is negated, and mirror x or y flips one axis first. With no
            // mirror, a local point (1,2) becomes (2.835,-5.669).
            Point2D P(Point2D p)=>new(p.X*(mirror=="y"?-1:1)*PointsPerMM,-p.Y*(mirror=="x"?-1:1)*PointsPerMM);
            // A library id that contains "connector" in any letter case becomes a Connector; every
            // other symbol starts as a custom block.
            var model=new SymbolInstance{Type=library.ToLowerInvariant().Contains("connector")?SymbolType.Connector:SymbolType.CustomBlock,Position=Scaled(position),Rotation=-rotation,Pins=[],LabelFontSize=3.5};
            // IxdeLor' rotation is clockwise; KiCad's is counterclockwise.
            model.CustomProperties[LibraryKey]=library;
            model.CustomProperties["KiCad UUID"]=symbol.Child("uuid")?.Value(1)??"";model.CustomProperties["KiCad unit"]=unit.ToString(CultureInfo.InvariantCulture);
            foreach(var property in symbol.Children("property"))
            {
                // Every property is copied under its own name, so Reference, Value and any user
                // fields become plain custom properties.
                model.CustomProperties[property.Value(1)]=property.Value(2);
                var effects=property.Child("effects");
                // Both the bare hide atom and the (hide yes) form mark a property hidden.
                if(effects!=null&&(effects.Atoms.Contains("hide")||effects.Child("hide")?.Value(1)=="yes"))model.CustomProperties["KiCad hidden "+property.Value(1)]="true";
            }
            model.Designator=model.CustomProperties.TryGetValue("Reference",out string? designator)?designator:"";
            // In a hierarchical import the same sheet file can be placed more than once, and only
            // the instance entry whose path matches gives the right designator for this placement.
            if(instancePath!=null)
            {
                var projectPath=symbol.Child("instances")?.Children("project").SelectMany(p=>p.Children("path")).FirstOrDefault(p=>p.Value(1)==instancePath);
                var instanceReference=projectPath?.Child("reference");
                if(instanceReference!=null)model.Designator=instanceReference.Value(1);
            }
            // Value falls back to the library id when the symbol has no Value property.
            model.Value=model.CustomProperties.TryGetValue("Value",out string? value)?value:library;
            model.Manufacturer=model.CustomProperties.TryGetValue("Manufacturer",out string? manufacturer)?manufacturer:"";

            // A KiCad symbol is built from independently numbered unit and body-style bodies; OR every
            // body belonging to this physical unit/style rather than just the first glyph body.
            var artwork=new ImportedSymbolArtwork();
            foreach(var child in expanded.Children("symbol"))
            {
                // Body names end in _unit_style; for example a body named X_2_1 gives unit 2 and
                // style 1. Names without two numeric suffixes are skipped.
                var part=child.Value(1).Split('_');
                if(part.Length<3||!int.TryParse(part[^2],out int pieceUnit)||!int.TryParse(part[^1],out int pieceStyle))continue;
                // A unit or style number of 0 means the body is shared by every unit or style, so
                // it is always kept.
                if(pieceUnit!=0&&pieceUnit!=unit||pieceStyle!=0&&pieceStyle!=convert)continue;
                foreach(var item in child.Items)
                {
                    if(item.Tag=="pin")
                    {
                        var pinStart=item.RequiredPoint("at");
                        double pinLength=item.Child("length")?.Number(1)??0;double pinAngle=(item.Child("at")?.Number(3)??0)*Math.PI/180;
                        // The pin's at point is its connection end, and the body end lies
                        // pinLength further along the pin angle. For example, a pin at (0,0) with
                        // angle 0 and length 2.54 ends at (2.54,0).
                        var pinEnd=new Point2D(pinStart.X+Math.Cos(pinAngle)*pinLength,pinStart.Y+Math.Sin(pinAngle)*pinLength);
                        var start=P(pinStart);var end=P(pinEnd);
                        // The orientation is chosen from whichever axis dominates the segment
                        // between the transformed points, then from the sign along that axis.
                        var orientation=Math.Abs(start.X-end.X)>Math.Abs(start.Y-end.Y)?(start.X<end.X?PinOrientation.Left:PinOrientation.Right):(start.Y<end.Y?PinOrientation.Top:PinOrientation.Bottom);
                        string number=item.Child("number")?.Value(1)??"";
                        var pin=new PinInstance{Name=number,Number=number,Position=start,Orientation=orientation};
                        pin.ElectricalType=item.Value(1) switch{"input"=>PinElectricalType.Input,"output" or "open_collector" or "open_emitter" or "tri_state"=>PinElectricalType.Output,"bidirectional"=>PinElectricalType.Bidirectional,"power_out" or "power_in"=>PinElectricalType.Power,_=>PinElectricalType.Passive};
                        // The pin keeps its number as both Name and Number; its readable name is
                        // stored separately under a per-number property that NativeSymbol later
                        // reads as the pin's role.
                        model.Pins.Add(pin);model.CustomProperties["KiCad pin "+number]=item.Child("name")?.Value(1)??"";
                        bool hidden=item.Atoms.Contains("hide")||item.Child("hide")?.Value(1)=="yes";
                        if(!hidden)
                        {
                            artwork.Strokes.Add(new ImportedArtworkStroke{Points=[start,end],Width=.5});
                            var numberSetting=expanded.Child("pin_numbers");
                            // Pin numbers are drawn 2.5 points above the midpoint of the pin line
                            // unless the symbol definition hides all pin numbers.
                            if(!(numberSetting!=null&&(numberSetting.Atoms.Contains("hide")||numberSetting.Child("hide")?.Value(1)=="yes")))artwork.Labels.Add(new ImportedArtworkLabel{Text=number,Position=new Point2D((start.X+end.X)/2,(start.Y+end.Y)/2-2.5),Size=2.8,PinLabel=true});
                            string pinName=item.Child("name")?.Value(1)??"";var nameSetting=expanded.Child("pin_names");bool hideName=nameSetting!=null&&(nameSetting.Atoms.Contains("hide")||nameSetting.Child("hide")?.Value(1)=="yes");
                            // The name sits beyond the body end along the pin direction. The gap
                            // is the larger of 0.508 and the configured offset, plus 0.3 per
                            // character, so VCC with the default offset lands 1.408 mm past the
                            // end. A name of "~" is treated as empty.
                            if(pinName.Length>0&&pinName!="~"&&!hideName){double offset=Math.Max(.508,nameSetting?.Child("offset")?.Number(1)??.508)+pinName.Length*.3;var labelPosition=P(new Point2D(pinEnd.X+Math.Cos(pinAngle)*offset,pinEnd.Y+Math.Sin(pinAngle)*offset));artwork.Labels.Add(new ImportedArtworkLabel{Text=pinName,Position=labelPosition,Size=2.8,PinLabel=true});}
                        }
                        // The graphic style is the pin's second value; any style other than line
                        // still produces a plain stroke.
                        if(item.Value(2)!="line")warnings.Add("Special pin decorations use plain pin lines; pin numbers and electrical types are retained.");
                    }
                    else AppendGraphic(item,artwork,P,warnings);
                }
            }
            // Labels alone do not count, so a symbol with only text and no strokes or pins is
            // rejected.
            if(artwork.Strokes.Count==0&&model.Pins.Count==0)throw new KiCadImportException($"Symbol {model.Designator} ({library}) has no supported geometry or pins for unit {unit}.");
            model.ImportedArtwork=artwork;
            var bounds=artwork.Size;
            // With a placement angle near 90 or 270 degrees the artwork's width lies vertically on
            // the sheet, so half of the width is used; otherwise half of the height. For a
            // 90-degree symbol whose artwork is 40 wide, half is 20.
            double half=(Math.Round(Math.Abs(rotation))%180==90?bounds.Width:bounds.Height)/2;
            foreach(var property in symbol.Children("property"))
            {
                var at=property.Child("at");
                if(at!=null)
                {
                    double fontSize=property.Child("effects")?.Child("font")?.Child("size")?.Number(1)??1.27;
                    if(property.Value(1)=="Reference")model.LabelFontSize=fontSize*PointsPerMM;
                    // The property position is absolute in the file, so the symbol's scaled
                    // position is subtracted to make it relative.
                    var label=new Point2D(at.Number(1)*PointsPerMM-model.Position.X,at.Number(2)*PointsPerMM-model.Position.Y);
                    // Symbol labels stay clear of imported pins and are independent of adjacent wire segments.
                    if(property.Value(1)=="Reference")model.LabelOffset=new(label.X,label.Y+half+4+model.LabelFontSize/2);
                    else if(property.Value(1)=="Value")model.ValueOffset=new(label.X,label.Y-half-4-model.LabelFontSize/2);
                }
            }
            // Power symbols, except PWR_FLAG by library suffix or value, publish their value as a
            // net name. ImportWires uses it to name the net at the symbol's pin, and NativeSymbol
            // uses it to choose Power or PowerGround.
            if(expanded.Child("power")!=null&&!library.EndsWith(":PWR_FLAG",StringComparison.Ordinal)&&model.Value!="PWR_FLAG")model.CustomProperties[PowerNetKey]=model.Value;
            data.Symbols.Add(model);
            // The prefix is everything before the first digit. R12 gives prefix R and number 12,
            // so the next R number becomes at least 13. A designator like R? keeps ? in its
            // prefix, leaves nothing to parse and is skipped.
            string prefix=new(model.Designator.TakeWhile(c=>!char.IsDigit(c)).ToArray());
            if(int.TryParse(model.Designator[prefix.Length..],out int designatorNumber))
            {
                data.NextDesignatorNumbers.TryGetValue(prefix,out int current);
                data.NextDesignatorNumbers[prefix]=Math.Max(current==0?1:current,designatorNumber+1);
            }
        }
        int symbolCount=data.Symbols.Count;

        // Each sheet block becomes a rectangular custom block centred on its box, with one pin per
        // sheet port at the port's offset from that centre.
        foreach(var sheet in root.Children("sheet"))
        {
            var position=Scaled(sheet.RequiredPoint("at"));
            var size=Scaled(sheet.RequiredPoint("size"));
            var center=new Point2D(position.X+size.X/2,position.Y+size.Y/2);
            var block=new SymbolInstance{Type=SymbolType.CustomBlock,Position=center,Pins=[],LabelFontSize=4};
            var props=sheet.Children("property").ToList();
            block.Value=props.FirstOrDefault(p=>p.Value(1)=="Sheetname"||p.Value(1)=="Sheet name")?.Value(2)??"Sheet";
            string child=props.FirstOrDefault(p=>p.Value(1)=="Sheetfile"||p.Value(1)=="Sheet file")?.Value(2)??"";
            // The child file name is stored so UseNativeStyle restyles the block the same way it
            // restyles library symbols.
            block.CustomProperties[SheetFileKey]=child;
            var rectangle=new List<Point2D>{new(-size.X/2,-size.Y/2),new(size.X/2,-size.Y/2),new(size.X/2,size.Y/2),new(-size.X/2,size.Y/2)};
            block.ImportedArtwork=new ImportedSymbolArtwork{Strokes={ new ImportedArtworkStroke{Points=rectangle,Width=.7,Closed=true}}};
            foreach(var p in sheet.Children("pin"))
            {
                var pp=Scaled(p.RequiredPoint("at"));
                string pinName=p.Value(1);
                block.Pins.Add(new PinInstance{Name=pinName,Number=pinName,Position=new Point2D(pp.X-center.X,pp.Y-center.Y)});
            }
            data.Symbols.Add(block);
        }
        ImportWires(root,data,warnings);
        foreach(var label in root.Items.Where(i=>i.Tag is "text" or "label" or "global_label" or "hierarchical_label"))
        {
            var position=Scaled(label.RequiredPoint("at"));double fontSize=label.Child("effects")?.Child("font")?.Child("size")?.Number(1)??1.27;double label_font=fontSize*PointsPerMM;string labelText=label.Value(1);
            // The text box is sized from the string. GND at 1.27 mm gives a font of about 3.6
            // points, a width of max(20, 3×3.6×0.6+8) = 20 and a height of about 4.32.
            var size=new Size2D(Math.Max(20,labelText.Length*label_font*.6+8),label_font*1.2);
            var horizontalAlignment=label.Child("effects")?.Child("justify")?.Atoms??[];
            // Justification moves the box centre away from the anchor: left shifts it by half the
            // width in the reading direction, right by half the width the other way, and top or
            // bottom by half the height.
            var local=new Point2D(horizontalAlignment.Contains("left")?size.Width/2:horizontalAlignment.Contains("right")?-size.Width/2:0,horizontalAlignment.Contains("bottom")?-size.Height/2:horizontalAlignment.Contains("top")?size.Height/2:0);
            double degrees=label.Child("at")?.Number(3)??0;double r=-degrees*Math.PI/180;
            // The local offset is rotated by the negated angle to match the clockwise rotation
            // convention before it is added to the anchor.
            var anchor=new Point2D(position.X+local.X*Math.Cos(r)-local.Y*Math.Sin(r),position.Y+local.X*Math.Sin(r)+local.Y*Math.Cos(r));
            var annotation=new TextAnnotation{Text=labelText,Position=anchor,Size=size,FontSize=label_font,TextAlignment=horizontalAlignment.Contains("left")?TextAlignmentOption.Left:horizontalAlignment.Contains("right")?TextAlignmentOption.Right:TextAlignmentOption.Center,Rotation=-degrees};
            // Plain text keeps its angle. Net labels are folded into the range -90 to 90 so they
            // always read upright; for example 180 degrees becomes 0.
            if(label.Tag!="text")
            {
                while(annotation.Rotation<-90)annotation.Rotation+=180;while(annotation.Rotation>90)annotation.Rotation-=180;
                if(!horizontalAlignment.Contains("top")&&!horizontalAlignment.Contains("bottom"))
                {
                    // A rotated label's visual normal points at the wire it labels; preserve KiCad's offset from that wire.
                    double theta=annotation.Rotation*Math.PI/180;
                    // At 0 degrees this moves the label up by 0.85 of its font size, about 3.06
                    // points for a 3.6-point font.
                    annotation.Position=new Point2D(annotation.Position.X+Math.Sin(theta)*label_font*.85,annotation.Position.Y-Math.Cos(theta)*label_font*.85);
                }
            }
            data.TextAnnotations.Add(annotation);
        }

        // All loose sheet-level drawings are merged into one artwork, which becomes a single
        // graphics symbol below, instead of one symbol per shape.
        var decorationArtwork=new ImportedSymbolArtwork();
        foreach(var graphic in root.Items.Where(i=>i.Tag is "polyline" or "rectangle" or "circle" or "arc"))
            AppendGraphic(graphic,decorationArtwork,Scaled,warnings);
        foreach(var no in root.Children("no_connect"))
        {
            var anchor=Scaled(no.RequiredPoint("at"));
            // Each no-connect mark is a pinless block drawn as a 3-by-3 point cross, so it never
            // joins a net.
            var article=new SymbolInstance{Type=SymbolType.CustomBlock,Position=anchor,Pins=[]}; // intentionally unconnected, not a IxdeLor netlist pin
            article.CustomProperties[NoConnectKey]="true";
            article.ImportedArtwork=new ImportedSymbolArtwork{Strokes={new ImportedArtworkStroke{Points=[new(-1.5,-1.5),new(1.5,1.5)],Width=.5},new ImportedArtworkStroke{Points=[new(-1.5,1.5),new(1.5,-1.5)],Width=.5}}};
            data.Symbols.Add(article);
        }
        if(decorationArtwork.Strokes.Count>0)
        {
            // The shared artwork is re-centred on the middle of its bounding box, and that centre
            // becomes the symbol position, so strokes are stored relative to it.
            var points=decorationArtwork.Strokes.SelectMany(s=>s.Points).ToList();var center=new Point2D((points.Min(p=>p.X)+points.Max(p=>p.X))/2,(points.Min(p=>p.Y)+points.Max(p=>p.Y))/2);
            foreach(var stroke in decorationArtwork.Strokes)stroke.Points=[.. stroke.Points.Select(p=>new Point2D(p.X-center.X,p.Y-center.Y))];
            var article=new SymbolInstance{Type=SymbolType.CustomBlock,Position=center,Pins=[],ImportedArtwork=decorationArtwork};
            article.CustomProperties[GraphicsKey]="true";data.Symbols.Add(article);
        }
        foreach(string unsupported in new[]{"image","text_box","table","rule_area"})
        {
            int count=root.Children(unsupported).Count();
            if(count>0)warnings.Add($"{count} {unsupported} object(s) were not imported.");
        }
        if(root.Children("no_connect").Any())warnings.Add("No-connect marks are retained as graphics, not electrical-rule constraints.");
        // Warnings were gathered in a set, so each text appears once, and they are sorted
        // ordinally for stable output.
        return new Result{Data=data,Name=name,Warnings=[..warnings.OrderBy(w=>w,StringComparer.Ordinal)],SymbolCount=symbolCount};
    }
    /// <summary>
    /// Depth-first load of one sheet and then its children. ancestors holds only the files on the
    /// current path, so a file may appear again in a sibling branch but not inside its own
    /// descendants. The parent sheet is added to the result before any of its children.
    /// </summary>
    private static void ReadHierarchicalSheet(string file,string name,string? instancePath,HashSet<string> ancestors,string directory,ProjectResult result,ref long totalBytes)
    {
        file=Path.GetFullPath(file);
        // Every child file must resolve to a path inside the root's folder, must not be one of its
        // own ancestors, and the project may hold at most 64 sheets.
        if(!file.StartsWith(directory+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase)||ancestors.Contains(file)||result.Sheets.Count>=64)throw new KiCadImportException("A child sheet is outside the project folder, cyclic, or exceeds the 64-sheet import limit: "+Path.GetFileName(file)+".");
        if(!File.Exists(file))throw new KiCadImportException("Child sheet not found: "+Path.GetFileName(file)+".");
        var bytes=File.ReadAllBytes(file);if((totalBytes+=bytes.Length)>30_000_000)throw new KiCadImportException("The project must be UTF-8 and smaller than 30 MB.");
        // The root uses "/" plus its own uuid as its instance path. Each child path extends its
        // parent's path, and Parse matches this path to choose per-instance designators.
        string text=DecodeUtf8(bytes);var parsed=new SExpressionParser(text).Parse();string sheetPath=instancePath??"/"+parsed.Child("uuid")?.Value(1);
        result.Sheets.Add(UseNativeStyle(Parse(text,name,true,sheetPath)));
        var nextAncestors=new HashSet<string>(ancestors,StringComparer.OrdinalIgnoreCase){file};
        foreach(var sheet in parsed.Children("sheet"))
        {
            var props=sheet.Children("property").ToList();string? childName=props.FirstOrDefault(p=>p.Value(1)is "Sheetfile" or "Sheet file")?.Value(2);
            // Names that use variables, start with a slash or are absolute are refused, so every
            // child resolves relative to its parent file.
            if(string.IsNullOrEmpty(childName)||childName.Contains("${")||childName.StartsWith("/")||Path.IsPathRooted(childName))throw new KiCadImportException("A child sheet has an unresolved filename. Use relative paths within the project folder.");
            // Child names are resolved against the directory of the sheet that references them,
            // with forward slashes turned into the platform separator.
            string childFile=Path.Combine(Path.GetDirectoryName(file)??directory,childName.Replace('/',Path.DirectorySeparatorChar));
            string sheetName=props.FirstOrDefault(p=>p.Value(1)is "Sheetname" or "Sheet name")?.Value(2)??childName;
            ReadHierarchicalSheet(childFile,sheetName,sheetPath+"/"+sheet.Child("uuid")?.Value(1),nextAncestors,directory,result,ref totalBytes);
        }
    }
    private static SheetSize MapPaper(string paper)=>paper switch{"A4"=>SheetSize.A4,"A3"=>SheetSize.A3,"A2"=>SheetSize.A2,"A1"=>SheetSize.A1,"A0"=>SheetSize.A0,"USLetter" or "A"=>SheetSize.Letter,"USLedger" or "B"=>SheetSize.Tabloid,"C"=>SheetSize.AnsiC,"D"=>SheetSize.AnsiD,"E"=>SheetSize.AnsiE,_=>SheetSize.A4};
    /// <summary>
    /// Converts a file-millimetre point into sheet points without any flip; used for sheet-level
    /// objects, unlike the symbol-local P transform.
    /// </summary>
    private static Point2D Scaled(Point2D p)=>new(p.X*PointsPerMM,p.Y*PointsPerMM);
    /// <summary>
    /// Turns one drawing node into a stroke or label on the given artwork. transform maps file
    /// coordinates into the artwork's space, either symbol-local P or sheet-level Scaled. Unknown
    /// tags, and shapes with fewer than two points, add nothing.
    /// </summary>
    private static void AppendGraphic(SExpression item,ImportedSymbolArtwork artwork,Func<Point2D,Point2D> transform,HashSet<string> warnings)
    {
        List<Point2D> points=[];bool closed=false;
        switch(item.Tag)
        {
            case "polyline" or "bezier":points=item.Child("pts")?.Children("xy").Select(xy=>xy.Point()).ToList()??[];if(item.Tag=="bezier")warnings.Add("Bézier symbol graphics are approximated by their control polygon.");break;
            case "rectangle":
                var start=item.RequiredPoint("start");var end=item.RequiredPoint("end");points=[start,new(end.X,start.Y),end,new(start.X,end.Y)];closed=true;break;
            case "circle":
                var center=item.RequiredPoint("center");double r=item.Child("radius")?.Number(1)??0;
                // Circles become closed 64-point polygons, one point every 5.625 degrees.
                points=Enumerable.Range(0,64).Select(i=>{double a=i*Math.PI/32;return new Point2D(center.X+r*Math.Cos(a),center.Y+r*Math.Sin(a));}).ToList();closed=true;break;
            case "arc":points=ArcPoints(item.RequiredPoint("start"),item.RequiredPoint("mid"),item.RequiredPoint("end"));break;
            // Text is added as a label at its transformed anchor, with its size converted from
            // millimetres to points; it never becomes a stroke.
            case "text":artwork.Labels.Add(new ImportedArtworkLabel{Text=item.Value(1),Position=transform(item.RequiredPoint("at")),Size=(item.Child("effects")?.Child("font")?.Child("size")?.Number(1)??1.27)*PointsPerMM});return;
            default:return;
        }
        if(points.Count<2)return;
        string? fill=item.Child("fill")?.Child("type")?.Value(1);
        // The stroke width is raised to at least 0.4 points, and only background or outline fills
        // are kept; any other fill type is dropped to no fill.
        artwork.Strokes.Add(new ImportedArtworkStroke{Points=[.. points.Select(transform)],Width=Math.Max(.4,(item.Child("stroke")?.Child("width")?.Number(1)??0)*PointsPerMM),Fill=fill=="background"||fill=="outline"?fill:null,Closed=closed});
    }
    /// <summary>
    /// Samples the circular arc through start a, middle b and end c as 49 points. The centre is the
    /// circumcentre of the three points, and when they are nearly collinear the three points are
    /// returned as they are.
    /// </summary>
    private static List<Point2D> ArcPoints(Point2D a,Point2D b,Point2D c)
    {
        double D=2*(a.X*(b.Y-c.Y)+b.X*(c.Y-a.Y)+c.X*(a.Y-b.Y));if(Math.Abs(D)<=1e-6)return[a,b,c];
        double A=a.X*a.X+a.Y*a.Y,B=b.X*b.X+b.Y*b.Y,C=c.X*c.X+c.Y*c.Y;
        var center=new Point2D((A*(b.Y-c.Y)+B*(c.Y-a.Y)+C*(a.Y-b.Y))/D,(A*(c.X-b.X)+B*(a.X-c.X)+C*(b.X-a.X))/D);
        // Angles of the middle and end are measured from the start and brought into 0 to 2π. For
        // a=(1,0), b=(0,1), c=(-1,0) the centre is (0,0), mid is π/2 and end is π, giving a
        // counterclockwise half circle.
        double Positive(double t)=>t<0?t+Math.Tau:t;double start=Math.Atan2(a.Y-center.Y,a.X-center.X),mid=Positive(Math.Atan2(b.Y-center.Y,b.X-center.X)-start),end=Positive(Math.Atan2(c.Y-center.Y,c.X-center.X)-start);
        // When the middle lies beyond the end in the positive direction, the arc runs clockwise,
        // so the sweep is made negative. With b=(0,-1) in the example above, mid is 3π/2 and the
        // sweep becomes -π.
        if(mid>end)end-=Math.Tau;double radius=Math.Sqrt(Math.Pow(a.X-center.X,2)+Math.Pow(a.Y-center.Y,2));
        return [..Enumerable.Range(0,49).Select(i=>{double t=start+end*i/48;return new Point2D(center.X+radius*Math.Cos(t),center.Y+radius*Math.Sin(t));})];
    }
    /// <summary>
    /// Grid key at a thousandth of a file unit, so points that differ only by rounding error
    /// compare equal. Ordering by X and then Y gives the deterministic traversal order used in
    /// ImportWires.
    /// </summary>
    private readonly record struct PointKey(long X,long Y):IComparable<PointKey>
    {
        /// <summary>
        /// Rounds each coordinate to the nearest thousandth; for example (12.7004, 5.0) gives
        /// (12700, 5000).
        /// </summary>
        public static PointKey Of(Point2D p)=>new((long)Math.Round(p.X*1000),(long)Math.Round(p.Y*1000));
        public Point2D Point=>new(X/1000.0,Y/1000.0);
        public int CompareTo(PointKey other)=>X!=other.X?X.CompareTo(other.X):Y.CompareTo(other.Y);
    }
    private readonly record struct Edge
    {
        /// <summary>
        /// The endpoints are stored in sorted order, so a segment from p to q and one from q to p
        /// are the same edge and collapse in a set.
        /// </summary>
        public PointKey A{get;}public PointKey B{get;}public Edge(PointKey a,PointKey b){if(a.CompareTo(b)<=0){A=a;B=b;}else{A=b;B=a;}}
        public PointKey Other(PointKey p)=>p==A?B:A;
    }
    /// <summary>
    /// Identifies one pin by its owning symbol's id and its own id.
    /// </summary>
    private readonly record struct PinAddress(Guid Symbol,Guid Pin);

    internal static void ImportWires(SExpression root,SchematicData data,HashSet<string> warnings)
    {
        // Wire segments are edges in a small electrical graph.  Pin/wire/junction/routed-label points
        // act as graph nodes; bends and same-name labels merge only when graph edges connect them.
        var rawWires=new List<(Point2D A,Point2D B)>();
        foreach(var item in root.Children("wire"))
        {
            var points=item.Child("pts")?.Children("xy").Select(xy=>xy.Point()).ToList()??[];
            if(points.Count!=2)throw new KiCadImportException("A KiCad wire must contain two valid endpoints.");
            // Zero-length wires are dropped, since they would later divide by a zero squared
            // length.
            if(points[0].X!=points[1].X||points[0].Y!=points[1].Y)rawWires.Add((points[0],points[1]));
        }
        if(rawWires.Count>5000)throw new KiCadImportException("This sheet exceeds the current import limit of 5,000 wire segments. Split it into smaller sheets before importing.");

        var pins=new Dictionary<PointKey,List<PinAddress>>();
        var netNames=new Dictionary<PointKey,HashSet<string>>();
        foreach(var symbol in data.Symbols)
            foreach(var pin in symbol.Pins)
            {
                // Absolute pin positions are in points, so they are divided back to file
                // millimetres to share keys with wire endpoints.
                var p=symbol.AbsolutePinPosition(pin);var key=PointKey.Of(new Point2D(p.X/PointsPerMM,p.Y/PointsPerMM));
                if(!pins.TryGetValue(key,out var list))pins[key]=list=[];
                list.Add(new PinAddress(symbol.Id,pin.Id));
                if(symbol.CustomProperties.TryGetValue(PowerNetKey,out string? powerName))
                {if(!netNames.TryGetValue(key,out var set))netNames[key]=set=new(StringComparer.Ordinal);set.Add(powerName);}
            }
        var junctions=new HashSet<PointKey>();
        // Explicit junction dots become nodes, and they force a route to end at their point.
        foreach(var junction in root.Children("junction"))junctions.Add(PointKey.Of(junction.RequiredPoint("at")));

        foreach(var label in root.Items.Where(i=>i.Tag is "label" or "global_label" or "hierarchical_label"))
        {
            var key=PointKey.Of(label.RequiredPoint("at"));
            if(!netNames.TryGetValue(key,out var set))netNames[key]=set=new(StringComparer.Ordinal);
            set.Add(label.Value(1));
        }

        // Every point that can split a wire: wire ends, pin ends, junctions and label or
        // power-name points.
        var nodes=new HashSet<PointKey>(rawWires.SelectMany(r=>new[]{PointKey.Of(r.A),PointKey.Of(r.B)}));
        nodes.UnionWith(pins.Keys);nodes.UnionWith(junctions);nodes.UnionWith(netNames.Keys);
        var edges=new HashSet<Edge>();
        foreach(var raw in rawWires)
        {
            var a=raw.A;var b=raw.B;double dx=b.X-a.X,dy=b.Y-a.Y,d2=dx*dx+dy*dy;
            var onSegment=new List<(PointKey Key,double T)>();
            foreach(var node in nodes)
            {
                // t is the projection of the node onto the wire from a (0) to b (1). Only nodes
                // within the segment, with a small tolerance, and within 0.001 of the line split
                // it. A wire from (0,0) to (10,0) with a node at (4,0) yields edges (0,0)–(4,0)
                // and (4,0)–(10,0).
                var p=node.Point;double t=((p.X-a.X)*dx+(p.Y-a.Y)*dy)/d2;
                if(t<-.00001||t>1.00001)continue;
                double distance=Math.Abs((p.X-a.X)*dy-(p.Y-a.Y)*dx)/Math.Sqrt(d2);
                if(distance<=.001)onSegment.Add((node,t));
            }
            onSegment.Sort((x,y)=>x.T.CompareTo(y.T));
            // Overlapping wires yield the same edges again, and the edge set merges them.
            for(int i=0;i+1<onSegment.Count;i++)if(onSegment[i].Key!=onSegment[i+1].Key)edges.Add(new Edge(onSegment[i].Key,onSegment[i+1].Key));
        }
        var adjacent=new Dictionary<PointKey,List<Edge>>();
        // Edges are added in sorted order so adjacency lists, and therefore the route order and
        // wire ids, are the same on every run.
        foreach(var edge in edges.OrderBy(e=>e.A).ThenBy(e=>e.B)){
            if(!adjacent.TryGetValue(edge.A,out var a))adjacent[edge.A]=a=[];a.Add(edge);
            if(!adjacent.TryGetValue(edge.B,out var b))adjacent[edge.B]=b=[];b.Add(edge);
        }
        var netNamesByNode=new Dictionary<PointKey,string>();
        var seenNet=new HashSet<PointKey>();
        // Each depth-first search collects one connected piece of the graph and unites all names
        // attached to its nodes. Every node in the piece gets the same name, joined by " / " in
        // ordinal order; for example VCC and +5V give "+5V / VCC".
        foreach(var start in adjacent.Keys.OrderBy(k=>k))
        {
            if(seenNet.Contains(start))continue;
            var stack=new Stack<PointKey>();stack.Push(start);seenNet.Add(start);
            var component=new List<PointKey>();var names=new HashSet<string>(StringComparer.Ordinal);
            while(stack.Count>0)
            {
                var node=stack.Pop();component.Add(node);
                if(netNames.TryGetValue(node,out var nodeNames))names.UnionWith(nodeNames);
                foreach(var edge in adjacent[node])
                {
                    var other=edge.Other(node);if(seenNet.Add(other))stack.Push(other);
                }
            }
            string name=string.Join(" / ",names.OrderBy(n=>n,StringComparer.Ordinal));
            foreach(var key in component)netNamesByNode[key]=name;
            if(names.Count>1)warnings.Add("A physical net has multiple names ("+name+"); aliases are retained in its Signal attribute.");
        }
        if(netNames.Count>0)warnings.Add("Net labels and power names are preserved as wire Signal attributes. Disconnected same-name nets are not joined by IxdeLor electrical checks.");

        // Route nodes already created, by point, so routes that meet at a point with no pin share
        // one node instead of each creating their own.
        var usedRoutePinIds=new Dictionary<PointKey,(Guid Symbol,Guid Pin)>();
        (Guid Symbol,Guid Pin) RouteEndpoint(PointKey key)
        {
            // A real pin at the point wins; with several stacked pins the first one is used.
            if(pins.TryGetValue(key,out var connected)&&connected.Count>0)return (connected[0].Symbol,connected[0].Pin);
            if(usedRoutePinIds.TryGetValue(key,out var used))return used;
            var p=key.Point;Point2D position=new(p.X*PointsPerMM,p.Y*PointsPerMM);
            // A point is drawn as a junction when it is explicitly marked or has more than two
            // wire edges; any other pinless end, such as a dangling wire end or a label point,
            // becomes an unmarked test-point node.
            bool junction=junctions.Contains(key)||(adjacent.TryGetValue(key,out var incident)?incident.Count:0)>2;
            var node=new SymbolInstance{Type=junction?SymbolType.Junction:SymbolType.TestPoint,Position=position,SymbolScale=junction?.5:1};
            var hiddenPin=new PinInstance{Name="",Number="",Position=Point2D.Zero};node.Pins=[hiddenPin];node.CustomProperties[RouteNodeKey]="true";
            var art=new ImportedSymbolArtwork();
            if(junction)
            {
                var circle=Enumerable.Range(0,24).Select(i=>{double a=i*Math.PI/12;return new Point2D(1.2*Math.Cos(a),1.2*Math.Sin(a));}).ToList();
                art.Strokes.Add(new ImportedArtworkStroke{Points=circle,Width=.2,Fill="outline",Closed=true});
            }
            node.ImportedArtwork=art;data.Symbols.Add(node);usedRoutePinIds[key]=(node.Id,hiddenPin.Id);return (node.Id,hiddenPin.Id);
        }
        void AddRoute(List<PointKey> route)
        {
            // A route holds at least its start and one more point. Its two ends become wire
            // endpoints, and any points between them become waypoints converted to sheet points.
            if(route.Count==0)return;var a=RouteEndpoint(route[0]);var b=RouteEndpoint(route[^1]);
            // The existing wire graph is the authoritative attribute for every branch.
            netNamesByNode.TryGetValue(route[0],out string? netName);
            var waypoints=route.Skip(1).Take(Math.Max(0,route.Count-2)).Select(k=>new Point2D(k.Point.X*PointsPerMM,k.Point.Y*PointsPerMM)).ToList();
            var model=new WireConnection{FromSymbolId=a.Symbol,FromPinId=a.Pin,ToSymbolId=b.Symbol,ToPinId=b.Pin,Waypoints=waypoints,Signal=netName??"",Notes="Imported from KiCad"};
            // Wire ids count up from W1 in the order routes are created.
            model.WireId="W"+(data.Wires.Count+1);data.Wires.Add(model);
        }
        // Routes stop at any point that is not a plain bend: fewer or more than two edges, a pin,
        // or an explicit junction.
        bool Junction(PointKey k)=>!adjacent.TryGetValue(k,out var incident)||incident.Count!=2||pins.ContainsKey(k)||junctions.Contains(k);
        var unused=new HashSet<Edge>(edges);
        // Walks start from end and branch points first, so each chain runs between two such
        // points. Plain bends are tried afterwards, which only finds closed loops whose edges are
        // still unused.
        foreach(var key in adjacent.Keys.Where(Junction).OrderBy(k=>k).Concat(adjacent.Keys.Where(k=>!Junction(k)).OrderBy(k=>k)))
            foreach(var first in adjacent[key].ToList())
            {
                if(!unused.Contains(first))continue;
                var route=new List<PointKey>{key};Edge edge=first;PointKey current=key;
                // Remove fails once an edge has been taken, which stops a walk from running over a
                // chain that another walk already used.
                while(unused.Remove(edge))
                {
                    // A walk ends at a stopping point or when it returns to its own start around a
                    // loop.
                    current=edge.Other(current);route.Add(current);if(Junction(current)||current==key)break;
                    // The default Edge stands for no unused edge being left at this point.
                    var next=adjacent[current].FirstOrDefault(e=>unused.Contains(e));
                    if(next==default)break;edge=next;
                }
                AddRoute(route);
            }

        // Pins that sit on the same point with no wire between them are joined directly, each to
        // the first pin at that point, so they are not left unconnected.
        foreach(var point in pins.Keys.OrderBy(k=>k))
        {
            var endpoints=pins[point];
            if(endpoints.Count<2)continue;
            var first=endpoints[0];
            foreach(var other in endpoints.Skip(1))
            {
                netNamesByNode.TryGetValue(point,out string? netName);
                var model=new WireConnection{FromSymbolId=first.Symbol,FromPinId=first.Pin,ToSymbolId=other.Symbol,ToPinId=other.Pin,Signal=netName??""};
                model.WireId="W"+(data.Wires.Count+1);data.Wires.Add(model);
            }
        }
    }

    /// <summary>Apply IxdeLor' compact style to a harness symbol that was produced from KiCad.</summary>
    public static SymbolInstance? NativeSymbol(SymbolInstance source)
    {
        // The symbol name is the upper-cased part after the last colon of the library id, and the
        // designator prefix is the upper-cased text before the first digit.
        source.CustomProperties.TryGetValue(LibraryKey,out string?library);
        string symbol=(library??"").ToUpperInvariant().Split(':').Last();
        string designator=new(source.Designator.ToUpperInvariant().TakeWhile(c=>!char.IsDigit(c)).ToArray());
        string description=(source.CustomProperties.TryGetValue("Description",out string? d)?d:"").ToUpperInvariant();
        // A pin's role is its stored name when that name is non-empty, otherwise its number, in
        // upper case.
        string PinRole(PinInstance pin){string value=source.CustomProperties.TryGetValue("KiCad pin "+pin.Name,out string? v)&&v.Length>0?v:pin.Name;return value.ToUpperInvariant();}
        var roles=source.Pins.Select(PinRole).ToList();var roleSet=new HashSet<string>(roles,StringComparer.Ordinal);
        // True only when the set of roles is exactly the given set, with no extra pins.
        bool Has(params string[] items)=>roleSet.SetEquals(items);
        int Role(string r)=>roles.IndexOf(r);
        SymbolType type;List<string>?order=null;
        // The pin count decides which native types are tried, and any case not recognized returns
        // null so the caller keeps a generic custom block.
        if(source.Pins.Count==1)
        {
            bool isPower=source.CustomProperties.ContainsKey(PowerNetKey);
            if(isPower)type=source.Value.ToUpperInvariant().Contains("GND")?SymbolType.PowerGround:SymbolType.Power;
            else if(symbol=="PWR_FLAG")type=SymbolType.Power;
            else if(designator=="TP"||symbol.Contains("TESTPOINT"))type=SymbolType.TestPoint;
            else return null;
        }
        else if(source.Pins.Count==2)
        {
            if(designator=="R"||symbol is "R" or "R_US" or "R_SMALL")type=SymbolType.Resistor;
            else if(designator=="C"||symbol is "C" or "C_SMALL" or "C_POLARIZED")type=SymbolType.Capacitor;
            else if(designator=="L"||symbol=="L"||symbol.Contains("FERRITE"))type=SymbolType.Inductor;
            else if(designator=="F"||symbol.Contains("FUSE"))type=SymbolType.Fuse;
            else if(Has("A","K")||Has("A","C"))
                {type=(symbol.Contains("LED")||designator=="LED")?SymbolType.LED:SymbolType.Diode;order=["A",roleSet.Contains("K")?"K":"C"];}
            else if(symbol.Contains("BATTERY")||designator=="BT")
            {
                if(!Has("+","-"))return null; // keep KiCad's custom geometry for a nonstandard battery pinout
                type=SymbolType.Battery;order=["+","-"];
            }
            else if(symbol.Contains("PUSH"))type=SymbolType.Pushbutton;
            else if(symbol.Contains("SW_SPST"))type=SymbolType.Switch;
            else if(symbol.Contains("MOTOR"))type=SymbolType.Motor;
            else if(symbol.Contains("SOLENOID"))type=SymbolType.Solenoid;
            else return null;
        }
        else if(source.Pins.Count==3&&Has("G","D","S")){type=SymbolType.MOSFET;order=["G","D","S"];}
        else if(source.Pins.Count==3&&Has("B","C","E")){
            if(symbol.Contains("PNP")||description.Contains("PNP"))type=SymbolType.TransistorPNP;
            else if(symbol.Contains("NPN")||description.Contains("NPN"))type=SymbolType.TransistorNPN;
            else return null;
            order=["B","C","E"];
        }
        else return null;
        var defaults=IxdeLor.ViewModels.SchematicViewModel.GetDefaultPins(type);
        // The native type's default pins must match the source pin count, or the part is left
        // unchanged.
        if(defaults.Count!=source.Pins.Count)return null;
        List<List<int>> mappings;
        if(order!=null)
        {
            // Use only pins represented by the native role model; any unrecognized source pin would
            // otherwise be dropped, preserving its old position while the symbol body is replaced.
            var part=order.Select(Role).Where(i=>i>=0).ToList();if(part.Count!=source.Pins.Count)return null;
            mappings=[part];
        }
        else if(source.Pins.Count==2)mappings=[[0,1],[1,0]];
        else mappings=[[0]];
        // Choose the pin assignment and rotation whose pin directions best match the imported layout.
        double best=double.MaxValue;double bestAngle=0;var bestOrder=mappings[0];
        foreach(var candidateOrder in mappings)
            foreach(double angle in new double[]{0,90,180,270})
            {
                // Scores each order and quarter turn by the squared differences between unit
                // direction vectors of the rotated default pins and the source pins. Lengths are
                // clamped to at least 1, so a pin at the origin does not divide by zero. If the
                // default pins lie at (-d,0) and (d,0) and the source pins lie at (0,-e) and
                // (0,e), the 90-degree turn scores 0.
                double r=angle*Math.PI/180,cost=0;
                for(int i=0;i<defaults.Count;i++)
                {
                    var a=defaults[i].Position;var ar=new Point2D(a.X*Math.Cos(r)-a.Y*Math.Sin(r),a.X*Math.Sin(r)+a.Y*Math.Cos(r));
                    var b=source.Pins[candidateOrder[i]].Position;var ad=Math.Max(1,Math.Sqrt(ar.X*ar.X+ar.Y*ar.Y));var bd=Math.Max(1,Math.Sqrt(b.X*b.X+b.Y*b.Y));
                    cost+=Math.Pow(ar.X/ad-b.X/bd,2)+Math.Pow(ar.Y/ad-b.Y/bd,2);
                }
                if(cost<best){best=cost;bestAngle=angle;bestOrder=candidateOrder;}
            }
        // The native type is drawn by the editor, so the imported artwork is cleared.
        var target=source;target.Type=type;target.Rotation=bestAngle;target.ImportedArtwork=null;
        var pins=new List<PinInstance>();
        for(int index=0;index<defaults.Count;index++)
        {
            // Each pin keeps its own object and id, so wires stay attached, but it takes the
            // default position and orientation of the role it was matched to.
            var pin=source.Pins[bestOrder[index]];pin.Position=defaults[index].Position;pin.Orientation=defaults[index].Orientation;pins.Add(pin);
        }
        target.Pins=pins;return target;
    }
    private static double DefaultBodyHeight(SymbolType type)=>type==SymbolType.Capacitor?36:30;
    private static Point2D? EndpointPosition(WireConnection wire,bool start,SchematicData data)
    {
        Guid? symbolId=start?wire.FromSymbolId:wire.ToSymbolId,pinId=start?wire.FromPinId:wire.ToPinId;
        var symbol=data.Symbols.FirstOrDefault(s=>s.Id==symbolId);
        var pin=symbol?.Pins.FirstOrDefault(p=>p.Id==pinId);
        return symbol==null||pin==null?null:symbol.AbsolutePinPosition(pin);
    }
    /// <summary>
    /// Restyles a parsed sheet in place. Every pin position and wire end is captured first, scaled
    /// by the layout factor, because symbols are then moved, rotated and given new pin layouts.
    /// Those old points let no-connect marks snap back to their pins and let wires gain elbows
    /// where their ends moved.
    /// </summary>
    public static Result UseNativeStyle(Result source)
    {
        var data=source.Data;double factor=NativeLayoutScale;
        var oldPins=new Dictionary<Guid,Point2D>();var oldEndpoints=new List<(Point2D? Start,Point2D? End)>();
        foreach(var symbol in data.Symbols)foreach(var pin in symbol.Pins){var p=symbol.AbsolutePinPosition(pin);oldPins[pin.Id]=new Point2D(p.X*factor,p.Y*factor);}
        foreach(var wire in data.Wires)
        {
            var a=EndpointPosition(wire,true,data);var b=EndpointPosition(wire,false,data);
            oldEndpoints.Add((a.HasValue?new Point2D(a.Value.X*factor,a.Value.Y*factor):null,b.HasValue?new Point2D(b.Value.X*factor,b.Value.Y*factor):null));
        }
        Point2D Rotate(Point2D p,double angle)=>new(p.X*Math.Cos(angle)-p.Y*Math.Sin(angle),p.X*Math.Sin(angle)+p.Y*Math.Cos(angle));
        for(int symbolIndex=0;symbolIndex<data.Symbols.Count;symbolIndex++)
        {
            // Labels and scale are reset for every symbol, so imported label offsets and font
            // sizes do not survive this pass.
            var symbol=data.Symbols[symbolIndex];symbol.Position=new Point2D(symbol.Position.X*factor,symbol.Position.Y*factor);symbol.LabelFontSize=12;symbol.BodyBorderWidth=2;symbol.LabelOffset=Point2D.Zero;symbol.ValueOffset=Point2D.Zero;symbol.SymbolScale=1;
            bool library=symbol.CustomProperties.ContainsKey(LibraryKey),sheet=symbol.CustomProperties.ContainsKey(SheetFileKey);
            if(library||sheet)
            {
                // Imported port/library geometry is stroked, not native-filled, and is pre-rotated for the imported orientation.
                double angle=symbol.Rotation*Math.PI/180;
                foreach(var pin in symbol.Pins)
                {
                    pin.Position=Rotate(pin.Position,angle);Point2D direction=pin.Orientation switch{PinOrientation.Left=>new(-1,0),PinOrientation.Right=>new(1,0),PinOrientation.Top=>new(0,-1),_=>new(0,1)};direction=Rotate(direction,angle);
                    pin.Orientation=Math.Abs(direction.X)>Math.Abs(direction.Y)?(direction.X<0?PinOrientation.Left:PinOrientation.Right):(direction.Y<0?PinOrientation.Top:PinOrientation.Bottom);
                }
                // Native imported presentation is an ideal right-facing equivalent of the already-rotated KiCad pin layout.
                symbol.Pins=[.. symbol.Pins.Select((pin,offset)=>new{pin,offset}).OrderBy(t=>(int)t.pin.Orientation).ThenBy(t=>t.pin.Orientation is PinOrientation.Left or PinOrientation.Right?t.pin.Position.Y:t.pin.Position.X).ThenBy(t=>t.offset).Select(t=>t.pin)];
                symbol.Rotation=0;symbol.ImportedArtwork=null;symbol.Type=SymbolType.CustomBlock;symbol.BlockStyle=BlockStyle.Rectangle;
                // Library symbols are first offered to NativeSymbol; sheets and unrecognized
                // symbols get evenly spaced custom-block pins.
                var recognized=library?NativeSymbol(symbol):null;if(recognized!=null)symbol=recognized;else symbol.RepositionCustomBlockPins();
                string prefix=new(symbol.Designator.TakeWhile(c=>!char.IsDigit(c)).ToArray());
                var orientations=symbol.Pins.Select(p=>p.Orientation).Distinct().ToList();bool horizontal=orientations.Count==1&&orientations[0] is PinOrientation.Left or PinOrientation.Right;
                // Unrecognized parts with a J, P or CN prefix whose pins all face one horizontal
                // side become connectors. The presentation marker is set on every library and
                // sheet symbol.
                if(recognized==null&&prefix is "J" or "P" or "CN"&&horizontal)symbol.Type=SymbolType.Connector;symbol.CustomProperties["KiCad presentation"]="IxdeLor";
            }
            else if(symbol.CustomProperties.ContainsKey(RouteNodeKey))
            {
                if(symbol.Type==SymbolType.Junction)symbol.ImportedArtwork=null; // shared invisible node, not a graphic block
            }
            else if(symbol.ImportedArtwork is {} art)
            {
                // Stroke widths are raised to at least 1 and label sizes to at least 12 after
                // scaling.
                foreach(var stroke in art.Strokes){stroke.Points=[.. stroke.Points.Select(p=>new Point2D(p.X*factor,p.Y*factor))];stroke.Width=Math.Max(1,stroke.Width*factor);}
                foreach(var label in art.Labels){label.Position=new(label.Position.X*factor,label.Position.Y*factor);label.Size=Math.Max(12,label.Size*factor);}
                if(symbol.CustomProperties.ContainsKey(NoConnectKey)&&oldPins.Count>0)
                {
                    // oldPins were scaled by the same factor as this mark's position, so a
                    // distance below 0.01 means the mark sat on that pin before restyling. It is
                    // then moved to wherever the pin ended up.
                    var nearest=oldPins.OrderBy(kv=>Dist(kv.Value,symbol.Position)).First();
                    if(Dist(nearest.Value,symbol.Position)<.01)
                    {
                        var owner=data.Symbols.FirstOrDefault(s=>s.Pins.Any(p=>p.Id==nearest.Key));var pin=owner?.Pins.FirstOrDefault(p=>p.Id==nearest.Key);
                        if(owner!=null&&pin!=null)symbol.Position=owner.AbsolutePinPosition(pin); // centre on the pin it marks
                    }
                }
            }
            data.Symbols[symbolIndex]=symbol;
        }
        foreach(var splice in data.Splices)splice.Position=new(splice.Position.X*factor,splice.Position.Y*factor);
        for(int index=0;index<data.Wires.Count;index++)
        {
            var wire=data.Wires[index];var scaledWaypoints=wire.Waypoints.Select(p=>new Point2D(p.X*factor,p.Y*factor)).ToList();
            // Re-express terminals and bends with ideal Manhattan geometry when the scaled imported start/end changed axis.
            List<Point2D> Terminal(bool start)
            {
                var oldEndpoint=start?oldEndpoints[index].Start:oldEndpoints[index].End;var newEndpoint=EndpointPosition(wire,start,data);
                if(!oldEndpoint.HasValue||!newEndpoint.HasValue||Dist(oldEndpoint.Value,newEndpoint.Value)<=.001)return [];
                var a=oldEndpoint.Value;var b=newEndpoint.Value;
                var pinId=start?wire.FromPinId:wire.ToPinId;var ownerId=start?wire.FromSymbolId:wire.ToSymbolId;
                var owner=data.Symbols.FirstOrDefault(s=>s.Id==ownerId);var pin=owner?.Pins.FirstOrDefault(p=>p.Id==pinId);
                bool horizontal=pin?.Orientation is PinOrientation.Left or PinOrientation.Right;
                // A symbol turned by 90 or 270 degrees has its pin directions swapped, so the
                // elbow axis is flipped too.
                bool turned=Math.Round(Math.Abs(owner?.Rotation??0))%180==90;if(turned)horizontal=!horizontal;
                Point2D elbow=horizontal?new(a.X,b.Y):new(b.X,a.Y);
                return [elbow,a];
            }
            // The end elbow is reversed so the path runs old end, elbow, pin.
            var endTerminal=Terminal(false);endTerminal.Reverse();
            scaledWaypoints=[.. Terminal(true),.. scaledWaypoints,.. endTerminal];
            var kept=new List<Point2D>();
            var p0=EndpointPosition(wire,true,data);var p1=EndpointPosition(wire,false,data);
            // Consecutive points closer than 0.001 are merged, starting against the new start pin,
            // and a last point that sits on the end pin is dropped.
            foreach(var point in scaledWaypoints)
            {
                Point2D? previous=kept.Count>0?kept[^1]:p0;
                if(!previous.HasValue||!(Dist(previous.Value,point)<.001))kept.Add(point);
            }
            if(kept.Count>0&&p1.HasValue&&Dist(kept[^1],p1.Value)<.001)kept.RemoveAt(kept.Count-1);
            var canonical=new List<Point2D>();
            if(p0.HasValue)canonical.Add(p0.Value);
            canonical.AddRange(kept);
            if(p1.HasValue)canonical.Add(p1.Value);
            // The stored waypoints now begin and end with the pin positions themselves, and any
            // corner radii are cleared because the bends changed.
            wire.Waypoints=canonical;wire.WaypointRadii=[];
        }
        foreach(var text in data.TextAnnotations)
        {
            // Annotation positions are box centres until here; they are converted to the box's
            // top-left corner after rotating the half-size vector. A 60-by-12 box centred at
            // (100,100) with no rotation ends at (70,94).
            var centre=new Point2D(text.Position.X*factor,text.Position.Y*factor);
            double width=text.Size.Width*factor,height=text.Size.Height*factor;
            text.Size=new Size2D(width,height);text.FontSize=Math.Max(12,text.FontSize*factor);
            double theta=text.Rotation*Math.PI/180,hw=width/2,hh=height/2;
            text.Position=new(centre.X-(hw*Math.Cos(theta)-hh*Math.Sin(theta)),centre.Y-(hw*Math.Sin(theta)+hh*Math.Cos(theta)));
        }
        data.DefaultFontSize=12;source.Data=data;return source;
    }
    private static double Dist(Point2D a,Point2D b)=>Math.Sqrt(Math.Pow(a.X-b.X,2)+Math.Pow(a.Y-b.Y,2));
    /// <summary>
    /// Canvas large enough for the largest symbol, waypoint or text coordinate plus a margin of 220
    /// by 180, and never smaller than 1200 by 900. A largest X of 1500 gives a width of 1720.
    /// </summary>
    public static Size2D CanvasSize(SchematicData data)
    {
        var x=data.Symbols.Select(s=>s.Position.X).Concat(data.Wires.SelectMany(w=>w.Waypoints).Select(p=>p.X)).Concat(data.TextAnnotations.Select(t=>t.Position.X)).ToList();
        var y=data.Symbols.Select(s=>s.Position.Y).Concat(data.Wires.SelectMany(w=>w.Waypoints).Select(p=>p.Y)).Concat(data.TextAnnotations.Select(t=>t.Position.Y)).ToList();
        return new Size2D(Math.Max(1200, (x.Count>0?x.Max():0)+220), Math.Max(900, (y.Count>0?y.Max():0)+180));
    }
}
