/*
 * A WPF window, built entirely in code, that puts tabbed tools (tracing, bulk edits, review,
 * checkpoints, release export, subassemblies, pin-table import and timings) in front of one shared
 * HarnessWorkbench. Most project edits are not applied straight away: they go through Propose,
 * which hands a lambda that mutates a HarnessSnapshot to the workbench. The resulting pending
 * change list appears in the bottom preview grid until Apply or Discard. The window subscribes to
 * the workbench's Changed and Status events when it is built and unsubscribes on Closed, and
 * RefreshDisplay rebuilds the wire list, findings and preview from workbench state. Button
 * handlers route exceptions through RunSync or Run, which turn them into status text instead of
 * letting them escape.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using IxdeLor.ViewModels;

namespace IxdeLor.Views;

public sealed class HarnessWorkbenchWindow:Window
{
    /// <summary>
    /// The window holds no project data of its own; Selection, Index, Issues, Proposal and Busy are
    /// read back from this workbench whenever the display is rebuilt.
    /// </summary>
    readonly HarnessWorkbench _workbench;
    readonly TabControl _tabs=new();
    readonly TextBlock _status=new() { TextWrapping=TextWrapping.Wrap };
    readonly TextBox _search=new();
    /// <summary>
    /// Columns bind by property name, so each string must match a public property of the row type
    /// shown; GridFor derives the header text from the same string.
    /// </summary>
    readonly DataGrid _wires=GridFor("SheetName", "Number", "FromLabel", "ToLabel", "Signal", "Function", "Gauge", "Color");
    readonly DataGrid _issues=GridFor("Severity", "Title", "Explanation");
    /// <summary>
    /// The preview and comparison grids share one column set because both display change rows: this
    /// one shows Proposal.Changes, and _changes shows checkpoint comparison results.
    /// </summary>
    readonly DataGrid _preview=GridFor("Sheet", "Item", "Field", "Before", "After");
    readonly DataGrid _changes=GridFor("Sheet", "Item", "Field", "Before", "After");
    readonly DataGrid _timings=GridFor("Time", "Operation", "Milliseconds");
    readonly DataGrid _pins=GridFor("Pin", "Signal", "Source", "Line");
    readonly ComboBox _checkpoints=new() { MinWidth=400, DisplayMemberPath="Display" };
    readonly ComboBox _modules=new() { MinWidth=400 };
    readonly Button _apply=new() { Content="Apply preview", Padding=new(16,7,16,7), Margin=new(4) };
    readonly TextBlock _previewTitle=new() { FontWeight=FontWeights.SemiBold, Margin=new(8,4,4,4) };
    /// <summary>
    /// Results of the last checkpoint comparison, kept for the CSV export; it starts as an empty
    /// array, so exporting before any comparison passes no rows.
    /// </summary>
    IReadOnlyList<Models.HarnessChange> _comparison=Array.Empty<Models.HarnessChange>();
    /// <summary>
    /// Both snapshots from the last "Compare with current"; "Compare drawings" refuses to run while
    /// either is still null.
    /// </summary>
    Services.HarnessSnapshot?_comparisonBefore, _comparisonAfter;
    /// <summary>
    /// Keys are HarnessWireAssessment property names looked up by reflection in LoadAssessment and
    /// ReadAssessment, so each key must name an existing property; ReadAssessment dereferences the
    /// lookup without a null check.
    /// </summary>
    readonly Dictionary<string, TextBox> _assessment=new();
    readonly CheckBox _sealRequired=new() { Content="Seal required", Margin=new(5) };

    public HarnessWorkbenchWindow(HarnessWorkbench workbench)
    {
        _workbench=workbench;
        Title="Project Workbench — IxdeLor";
        Width=1240; Height=860; MinWidth=900; MinHeight=650; ShowInTaskbar=true;
        WindowStartupLocation=WindowStartupLocation.CenterOwner;
        // Window colours fall back to fixed brushes when the theme lacks these keys, but the tab
        // and grid styles use FindResource, which throws if SurfaceSecondary, SurfaceTertiary or
        // TextPrimary are missing.
        Background=Application.Current.TryFindResource("SurfacePrimary") as Brush??Brushes.WhiteSmoke;
        Foreground=Application.Current.TryFindResource("TextPrimary") as Brush??Brushes.Black;
        var tabStyle=new Style(typeof(TabItem));
        tabStyle.Setters.Add(new Setter(Control.PaddingProperty,new Thickness(14,9,14,9)));
        tabStyle.Setters.Add(new Setter(Control.BackgroundProperty,Application.Current.FindResource("SurfaceSecondary")));
        tabStyle.Setters.Add(new Setter(Control.ForegroundProperty,Application.Current.FindResource("TextPrimary")));
        // The replacement TabItem template is a rounded Border around a ContentPresenter for the
        // Header; Background and Padding are bound to the templated parent so the style setters
        // and the selected trigger still reach it.
        var tabTemplate=new FrameworkElementFactory(typeof(Border));
        tabTemplate.SetBinding(Border.BackgroundProperty,new Binding("Background") { RelativeSource=RelativeSource.TemplatedParent });
        tabTemplate.SetValue(Border.CornerRadiusProperty,new CornerRadius(5,5,0,0));
        tabTemplate.SetValue(MarginProperty,new Thickness(0,0,3,0));
        tabTemplate.SetBinding(Border.PaddingProperty,new Binding("Padding") { RelativeSource=RelativeSource.TemplatedParent });
        var tabContent=new FrameworkElementFactory(typeof(ContentPresenter));
        tabContent.SetValue(ContentPresenter.ContentSourceProperty,"Header");
        tabTemplate.AppendChild(tabContent);
        tabStyle.Setters.Add(new Setter(TemplateProperty,new ControlTemplate(typeof(TabItem)) { VisualTree=tabTemplate }));
        // Only the selected tab swaps to the fixed blue background; every other tab keeps
        // SurfaceSecondary from the style setter.
        var selected=new Trigger { Property=TabItem.IsSelectedProperty, Value=true };
        selected.Setters.Add(new Setter(Control.BackgroundProperty,new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(38,79,142))));
        tabStyle.Triggers.Add(selected);
        _tabs.ItemContainerStyle=tabStyle; _tabs.Background=Background; _tabs.BorderThickness=new(0);
        // DockPanel fills the remaining space with its last child, so the header (top) and preview
        // area (bottom) must be added before _tabs for the tabs to take the middle.
        var root=new DockPanel { Margin=new(16) };
        Content=root;
        var header=new DockPanel { Margin=new(0,0,0,12) };
        DockPanel.SetDock(header,Dock.Top); root.Children.Add(header);
        header.Children.Add(new TextBlock { Text="Project Workbench", FontSize=24, FontWeight=FontWeights.SemiBold });
        var actions=Row(); DockPanel.SetDock(actions,Dock.Right); header.Children.Add(actions);
        AddButton(actions,"Refresh",()=>Run(_workbench.RefreshAsync));
        AddButton(actions,"Undo",()=>RunSync(_workbench.Undo));
        AddButton(actions,"Redo",()=>RunSync(_workbench.Redo));
        var preview=new StackPanel(); DockPanel.SetDock(preview,Dock.Bottom); root.Children.Add(preview);
        preview.Children.Add(_previewTitle);
        _preview.Height=140;
        preview.Children.Add(_preview);
        var previewActions=Row(); preview.Children.Add(previewActions);
        previewActions.Children.Add(_apply);
        _apply.Click+=(_,_)=>RunSync(_workbench.Apply);
        AddButton(previewActions,"Discard preview",_workbench.Discard);
        _status.Margin=new(8,6,8,0); preview.Children.Add(_status);
        root.Children.Add(_tabs);
        // Each Build method appends its tab through Tab, so this call order is the tab order;
        // ShowTab later finds tabs by these header strings.
        BuildTrace(); BuildEdit(); BuildReview(); BuildRevisions(); BuildRelease(); BuildModules(); BuildAssistant(); BuildPerformance();
        _workbench.Changed+=RefreshDisplay; _workbench.Status+=SetStatus;
        // Refresh and checkpoint/module reload share one Run, so a failed refresh skips the reload
        // and its message lands in the status line.
        Loaded+=async(_,_)=>await Run(async()=>{await _workbench.RefreshAsync(); await ReloadSaved();});
        Closed+=(_,_)=>{_workbench.Changed-=RefreshDisplay;_workbench.Status-=SetStatus;};
        PreviewKeyDown+=(_,e)=>
        {
            // Ctrl+Z and Ctrl+Y become workbench undo and redo only when focus is not in a
            // TextBox, leaving text boxes their own undo; the exact Modifiers comparison means
            // Ctrl+Shift+Z is not caught.
            if(Keyboard.Modifiers==ModifierKeys.Control&&e.Key==Key.Z&&!(Keyboard.FocusedElement is TextBox)){RunSync(_workbench.Undo);e.Handled=true;}
            else if(Keyboard.Modifiers==ModifierKeys.Control&&e.Key==Key.Y&&!(Keyboard.FocusedElement is TextBox)){RunSync(_workbench.Redo);e.Handled=true;}
        };
        // Runs before Loaded has refreshed anything; if Index is still null, Search is not called
        // and the wire grid gets a null source.
        RefreshDisplay();
    }

    /// <summary>
    /// Matches the header text exactly; an unknown title leaves the current tab selected.
    /// </summary>
    public void ShowTab(string title)
    {
        if(_tabs.Items.OfType<TabItem>().FirstOrDefault(tab=>tab.Header as string==title) is {} found)_tabs.SelectedItem=found;
    }

    /// <summary>
    /// Builds a read-only, virtualized grid with one text column per field. The header splits camel
    /// case at each lower-to-upper boundary, so "SheetName" becomes "Sheet Name". Widths are
    /// star-weighted: Explanation 4, Title 2, others 1. In the issues grid, Explanation therefore
    /// takes 4/7 of the spare width, with minimums of 460 for Explanation, 240 for Title or Source,
    /// and 90 otherwise.
    /// </summary>
    static DataGrid GridFor(params string[] fields)
    {
        var grid=new DataGrid { AutoGenerateColumns=false, IsReadOnly=true, CanUserAddRows=false,
            SelectionMode=DataGridSelectionMode.Extended, SelectionUnit=DataGridSelectionUnit.FullRow, Margin=new(4),
            HeadersVisibility=DataGridHeadersVisibility.Column, MinHeight=100,
            EnableRowVirtualization=true,
            EnableColumnVirtualization=true,
            MinColumnWidth=90,
            RowHeight=34,
            ColumnHeaderHeight=36,
            GridLinesVisibility=DataGridGridLinesVisibility.Horizontal,
            HorizontalGridLinesBrush=new System.Windows.Media.SolidColorBrush(
                System.Windows.Media.Color.FromRgb(52, 58, 70))
        };
        var header=new Style(typeof(DataGridColumnHeader));
        header.Setters.Add(new Setter(Control.BackgroundProperty,Application.Current.FindResource("SurfaceTertiary")));
        header.Setters.Add(new Setter(Control.ForegroundProperty,Application.Current.FindResource("TextPrimary")));
        header.Setters.Add(new Setter(Control.PaddingProperty,new Thickness(8,5,8,5)));
        grid.ColumnHeaderStyle=header;
        foreach(var field in fields)
        {
            var cellStyle = new Style(typeof(TextBlock));
            cellStyle.Setters.Add(new Setter(MarginProperty,new Thickness(8,7,5,4)));
            cellStyle.Setters.Add(new Setter(TextBlock.TextTrimmingProperty,TextTrimming.CharacterEllipsis));
            grid.Columns.Add(new DataGridTextColumn {
                Header=System.Text.RegularExpressions.Regex.Replace(field,"([a-z])([A-Z])","$1 $2"),
                Binding=new Binding(field),
                ElementStyle=cellStyle,
                MinWidth=field=="Explanation"?460:(field=="Title"||field=="Source"?240:90),
                Width=new DataGridLength(field=="Explanation"?4:field=="Title"?2:1,
                    DataGridLengthUnitType.Star)});
        }
        return grid;
    }

    static WrapPanel Row()=>new()
    {
        Margin=new(0,4,0,6)
    };
    static void AddButton(Panel row,string title,Action action)
    {
        var b=new Button { Content=title, Padding=new(12,7,12,7), Margin=new(4) };
        b.Click+=(_,_)=>action();
        row.Children.Add(b);
    }
    /// <summary>
    /// Stacks a caption above a TextBox inside its own StackPanel added to the panel, and returns
    /// the box so callers can read its Text when a button is pressed.
    /// </summary>
    static TextBox Field(Panel panel,string label,string value="",double width=200)
    {
        var stack=new StackPanel { Margin=new(5) };
        panel.Children.Add(stack);
        stack.Children.Add(new TextBlock { Text=label, Margin=new(0,0,0,4) });
        var box=new TextBox { Text=value, Width=width, Padding=new(7,5,7,5) };
        stack.Children.Add(box);
        return box;
    }
    /// <summary>
    /// The description and toolbar are docked to the top, so content the caller adds to the
    /// returned page fills whatever space is left below them.
    /// </summary>
    DockPanel Tab(string title,string description,out WrapPanel toolbar)
    {
        var page=new DockPanel { Margin=new(8) };
        var text=new TextBlock { Text=description, TextWrapping=TextWrapping.Wrap,
            Margin=new(5,7,5,8), MaxWidth=1100, HorizontalAlignment=HorizontalAlignment.Left };
        DockPanel.SetDock(text,Dock.Top); page.Children.Add(text);
        toolbar=Row(); DockPanel.SetDock(toolbar,Dock.Top); page.Children.Add(toolbar);
        _tabs.Items.Add(new TabItem { Header=title, Content=page });
        return page;
    }

    void BuildTrace()
    {
        var p=Tab("Trace","Search across sheets. Select wires, trace their connected circuit, or focus an endpoint. Different cavities and equal names remain separate unless explicitly linked.",out var row);
        _search.Width=290; _search.Margin=new(4); _search.Padding=new(7,5,7,5); row.Children.Add(_search);
        // The search reruns on every keystroke; FilterWires keeps the current selection across the
        // new result list.
        _search.TextChanged+=(_,_)=>FilterWires();
        AddButton(row,"Trace circuit",()=>{if(_wires.SelectedItem is Models.HarnessCircuitWire wire)_workbench.Trace(wire);});
        AddButton(row,"Focus wire",()=>{if(_wires.SelectedItem is Models.HarnessCircuitWire wire)_workbench.Focus(wire.Key);});
        AddButton(row,"From",()=>FocusEndpoint(true));
        AddButton(row,"To",()=>FocusEndpoint(false));
        AddButton(row,"Clear trace",_workbench.ClearTrace);
        // These locals live as long as the window and hold endpoint Ids between clicks, so Link A
        // and Link B can be picked from wires shown at different times.
        string?linkA=null,linkB=null;
        var end=new ComboBox { ItemsSource=new[]{"From endpoint","To endpoint"}, SelectedIndex=0, Margin=new(4), MinWidth=125 };
        row.Children.Add(end);
        // The combo box decides which end of the selected wire is stored: index 0 takes From,
        // anything else takes To.
        AddButton(row,"Set Link A",()=>{if(_wires.SelectedItem is Models.HarnessCircuitWire wire){linkA=end.SelectedIndex==0?wire.From.Id:wire.To.Id;SetStatus("Link A selected. Choose a wire endpoint on another sheet for Link B.");}});
        AddButton(row,"Set Link B",()=>{if(_wires.SelectedItem is Models.HarnessCircuitWire wire){linkB=end.SelectedIndex==0?wire.From.Id:wire.To.Id;SetStatus("Link B selected. Preview the cross-sheet link.");}});
        AddButton(row,"Preview link",()=>RunSync(()=>
        {
            var index=_workbench.Index;
            // Validation runs before any proposal: both Ids must be set, the index loaded, both
            // Ids present in its endpoints and resolved, and their owners on different sheets.
            if(linkA is null||linkB is null||index is null||!index.Endpoints.TryGetValue(linkA,out var first)
                ||!index.Endpoints.TryGetValue(linkB,out var second)||!first.Valid||!second.Valid
                ||first.Owner.Sheet==second.Owner.Sheet)
                throw new InvalidOperationException("Choose valid endpoints on two different sheets.");
            Propose("Link circuit endpoints",snapshot=>
            {
                // Links are treated as unordered, so A–B and B–A both count as duplicates; the
                // check runs against the snapshot being proposed, not the one that existed when
                // the ends were chosen.
                if(snapshot.Project.IxdeLorWorkflow.Links.Any(l=>(l.First==linkA&&l.Second==linkB)
                    ||(l.First==linkB&&l.Second==linkA)))
                    throw new InvalidOperationException("These endpoints are already linked.");
                snapshot.Project.IxdeLorWorkflow.Links.Add(new() { First=linkA, Second=linkB });
            });
        }));
        // Every grid selection change replaces the workbench Selection with the keys of all
        // selected wires, so multi-row selections feed Edit and Review.
        _wires.SelectionChanged+=(_,_)=>_workbench.Selection=_wires.SelectedItems.OfType<Models.HarnessCircuitWire>().Select(w=>w.Key).ToHashSet();
        _wires.MouseDoubleClick+=(_,_)=>{if(_wires.SelectedItem is Models.HarnessCircuitWire wire)_workbench.Focus(wire.Key);};
        p.Children.Add(_wires);
    }
    /// <summary>
    /// Here true means the From endpoint; an unresolved endpoint only sets a status message and
    /// moves no focus.
    /// </summary>
    void FocusEndpoint(bool start)
    {
        if(_wires.SelectedItem is Models.HarnessCircuitWire wire)
        {
            var endpoint=start?wire.From:wire.To;
            if(endpoint.Valid)_workbench.Focus(endpoint.Owner);else SetStatus("This endpoint is unresolved. Review the connection reference.");
        }
    }

    void BuildEdit()
    {
        var p=Tab("Edit","Use Trace selection or select items on the canvas. Blank bulk fields preserve existing values; base-color edits preserve stripes. Preview before applying one undoable operation.",out var r);
        var gauge=Field(r,"Gauge"); var color=Field(r,"Base color"); var fn=Field(r,"Function");
        // CanvasSelection is an optional delegate; when it is null, Selection is replaced by a new
        // empty collection and the status reports 0 items.
        AddButton(r,"Use canvas selection",()=>{_workbench.Selection=_workbench.CanvasSelection?.Invoke()??new();SetStatus($"{_workbench.Selection.Count} canvas items selected.");});
        AddButton(r,"Preview wire edit",()=>RunSync(()=>Propose("Edit wire attributes",s=>Services.HarnessOperations.EditWires(s,_workbench.EditSelection(),gauge.Text,color.Text,fn.Text))));
        var stack=new StackPanel(); p.Children.Add(stack);
        var position=Row(); stack.Children.Add(position);
        var modes=new ComboBox { ItemsSource=new[]{"Left","Right","Top","Bottom","Center horizontally","Center vertically","Distribute horizontally","Distribute vertically"}, SelectedIndex=0, Width=210, Margin=new(5) };
        position.Children.Add(modes);
        // If no mode is selected, the alignment falls back to "Left".
        AddButton(position,"Preview alignment",()=>RunSync(()=>Propose("Arrange components and labels",s=>Services.HarnessOperations.Align(s,_workbench.EditSelection(),modes.SelectedItem?.ToString()??"Left"))));
        var font=Field(position,"Label size (points)","12",100);
        // Number runs before Propose, so a non-numeric font size is reported by RunSync and
        // nothing is proposed.
        AddButton(position,"Preview label size",()=>RunSync(()=>Propose("Resize component labels",s=>Services.HarnessOperations.ResizeLabels(s,_workbench.EditSelection(),Number(font)))));
        stack.Children.Add(new TextBlock { Text="Alignment uses component centers, photo centers, or displayed label origins. Distribution requires three items. A component’s labels share its font size.", TextWrapping=TextWrapping.Wrap, Margin=new(8) });
    }

    void BuildReview()
    {
        var p=Tab("Review","Review missing data, identifiers and connected circuits. Electrical checks use your supplied sources and installation assumptions; missing inputs remain Unknown.",out var r);
        AddButton(r,"Preview active-sheet wire-number repairs",()=>RunSync(()=>Propose("Repair wire numbers",Services.HarnessOperations.RepairNumbers)));
        // Only the first key of a finding gets focus; findings with no keys do nothing.
        AddButton(r,"Focus finding",()=>{if(_issues.SelectedItem is Models.HarnessReviewIssue issue&&issue.Keys.Count>0)_workbench.Focus(issue.Keys[0]);});
        // Findings take all the remaining height; the assumptions pane below is fixed at 235 and
        // scrolls when its fields wrap past that.
        var grid=new Grid(); grid.RowDefinitions.Add(new(){Height=new(1,GridUnitType.Star)}); grid.RowDefinitions.Add(new(){Height=new(235)}); p.Children.Add(grid);
        grid.Children.Add(_issues);
        var inputs=new WrapPanel();
        var assumptionsPane=new ScrollViewer {Content=inputs,VerticalScrollBarVisibility=ScrollBarVisibility.Auto}; Grid.SetRow(assumptionsPane,1); grid.Children.Add(assumptionsPane);
        // Each tuple pairs a HarnessWireAssessment property name with its caption; the Source box
        // is wider (330) than the numeric ones (155).
        foreach(var field in new[]{("Source","Rating source / installation"),("CurrentAmps","Load current A"),("AllowedAmps","Allowed current A"),("FuseAmps","Fuse A"),("LoopLengthMetres","Total loop metres"),("ResistanceOhmsPerMetre","Resistance ohms/metre"),("MaxDropVolts","Allowed drop V"),("ConductorAreaMM2","Conductor mm²"),("TerminalMinMM2","Terminal min mm²"),("TerminalMaxMM2","Terminal max mm²"),("TerminalPart","Terminal part"),("SealPart","Seal part") }) _assessment[field.Item1]=Field(inputs,field.Item2,width:field.Item1=="Source"?330:155);
        inputs.Children.Add(_sealRequired);
        AddButton(inputs,"Load selected wire assumptions",()=>RunSync(LoadAssessment));
        // The wire key and the parsed assessment are computed on the UI thread before proposing,
        // so bad input throws here and the edit lambda only stores a prepared object under the
        // wire Id.
        AddButton(inputs,"Preview assumptions",()=>RunSync(()=>{var key=SelectedWireKey();var assessment=ReadAssessment();Propose("Update wire assumptions",s=>s.Project.IxdeLorWorkflow.WireAssessments[key.Id]=assessment);}));
        AddButton(inputs,"Manage cross-sheet links",()=>RunSync(ManageLinks));
    }
    Models.HarnessItemKey SelectedWireKey()
    {
        // The selection can mix item kinds; exactly one key must be a wire, otherwise nothing is
        // loaded or proposed.
        var selected=_workbench.Selection.Where(k=>k.Kind=="wire").ToArray();
        if(selected.Length!=1)throw new InvalidOperationException("Select exactly one wire in Trace first.");
        return selected[0];
    }
    void LoadAssessment()
    {
        var key=SelectedWireKey();
        // A wire with no stored assessment shows a default one; each box receives its property's
        // ToString text, and a null property becomes an empty box.
        var assessment=_workbench.Capture().Project.IxdeLorWorkflow.WireAssessments.GetValueOrDefault(key.Id)??new();
        foreach(var entry in _assessment)entry.Value.Text=typeof(Models.HarnessWireAssessment).GetProperty(entry.Key)?.GetValue(assessment)?.ToString()??"";
        _sealRequired.IsChecked=assessment.SealRequired;
    }
    Models.HarnessWireAssessment ReadAssessment()
    {
        // Starts from HarnessSnapshot.Copy of the stored assessment when one exists, otherwise
        // from a fresh one, then overwrites every property that has a box.
        var existing=_workbench.Capture().Project.IxdeLorWorkflow.WireAssessments.GetValueOrDefault(SelectedWireKey().Id);
        var result=existing is null?new Models.HarnessWireAssessment():Services.HarnessSnapshot.Copy(existing);
        foreach(var entry in _assessment)
        {
            var property=typeof(Models.HarnessWireAssessment).GetProperty(entry.Key)!;
            // String properties are trimmed; other properties become null when blank, or else must
            // parse as finite and nonnegative. For example, " 12.5 " gives 12.5, "" gives null and
            // "-1" throws.
            if(property.PropertyType==typeof(string))property.SetValue(result,entry.Value.Text.Trim());
            else if(string.IsNullOrWhiteSpace(entry.Value.Text))property.SetValue(result,null);
            else{var value=Number(entry.Value);if(value<0)throw new InvalidOperationException("Use nonnegative electrical assumptions.");property.SetValue(result,value);}
        }
        // An unchecked or indeterminate box both store false.
        result.SealRequired=_sealRequired.IsChecked==true;
        return result;
    }
    /// <summary>
    /// Shows the links from a capture taken when the dialog opens; the list does not update while
    /// it is open. Removal proposes deleting every link with the chosen Id and then closes the
    /// dialog.
    /// </summary>
    void ManageLinks()
    {
        var links=_workbench.Capture().Project.IxdeLorWorkflow.Links;
        var dialog=new Window{Title="Cross-sheet links",Width=900,Height=400,Owner=this};
        var root=new DockPanel();dialog.Content=root;
        var grid=GridFor("Id","First","Second");grid.ItemsSource=links;
        var actions=Row();DockPanel.SetDock(actions,Dock.Bottom);root.Children.Add(actions);
        AddButton(actions,"Preview removal",()=>{if(grid.SelectedItem is Models.HarnessPortLink link){RunSync(()=>Propose("Remove cross-sheet link",s=>s.Project.IxdeLorWorkflow.Links.RemoveAll(l=>l.Id==link.Id)));dialog.Close();}});
        root.Children.Add(grid);dialog.ShowDialog();
    }

    void BuildRevisions()
    {
        var p=Tab("Revisions","Changed projects receive periodic recovery checkpoints. Restore first preserves your current work and opens the selected revision as an unsaved copy.",out var r);
        var name=Field(r,"Checkpoint name","Design review");
        AddButton(r,"Save checkpoint",()=>Run(async()=>
        {
            // The list is reloaded afterwards so the new checkpoint shows in the combo box.
            await _workbench.SaveCheckpointAsync(name.Text,false,null);
            await ReloadSaved();SetStatus("Checkpoint saved.");
        }));
        r.Children.Add(_checkpoints);
        AddButton(r,"Reload",()=>Run(ReloadSaved));
        AddButton(r,"Compare with current",()=>Run(async()=>
        {
            // The current project is captured before the checkpoint load is awaited, and the diff
            // runs on the thread pool; both snapshots are kept for "Compare drawings".
            var checkpoint=SelectedCheckpoint();_comparisonAfter=_workbench.Capture();
            _comparisonBefore=await _workbench.Checkpoints.LoadAsync(checkpoint);
            _comparison=await Task.Run(()=>Services.HarnessCheckpointStore.Compare(_comparisonBefore,_comparisonAfter));
            _changes.ItemsSource=_comparison;SetStatus($"{_comparison.Count} differences since {checkpoint.Label}.");
        }));
        // Needs an earlier "Compare with current" and an active sheet on the captured current
        // snapshot before opening the drawing comparison window.
        AddButton(r,"Compare drawings",()=>Run(async()=>{if(_comparisonBefore is null||_comparisonAfter is null)throw new InvalidOperationException("Compare a checkpoint with the current project first.");if(_comparisonAfter.ActiveSheetId is not{} sheet)throw new InvalidOperationException("Select a sheet first.");await HarnessDrawingComparisonWindow.OpenAsync(_comparisonBefore,_comparisonAfter);}));
        // Writes the last comparison using the same five columns as the changes grid; cancelling
        // the dialog writes nothing.
        AddButton(r,"Export change list",()=>RunSync(()=>{var dialog=new Microsoft.Win32.SaveFileDialog{Filter="CSV (*.csv)|*.csv",FileName="Revision-changes.csv"};if(dialog.ShowDialog(this)==true)Services.HarnessReleaseService.WriteCsv(dialog.FileName,new[]{"Sheet","Item","Field","Before","After"},_comparison.Select(c=>new[]{c.Sheet,c.Item,c.Field,c.Before,c.After}));}));
        AddButton(r,"Restore as unsaved copy",()=>Run(()=>_workbench.RestoreAsync(SelectedCheckpoint())));
        p.Children.Add(_changes);
    }
    /// <summary>
    /// Throws a status-friendly error when nothing is selected, so every caller stops before
    /// touching the checkpoint store.
    /// </summary>
    Services.HarnessCheckpoint SelectedCheckpoint()=>_checkpoints.SelectedItem as Services.HarnessCheckpoint??throw new InvalidOperationException("Select a checkpoint.");
    /// <summary>
    /// Remembers the selected checkpoint Id and fetches both lists on the thread pool. It then
    /// selects the same Id again, or the first checkpoint if that Id is gone. The module list
    /// always resets to its first entry.
    /// </summary>
    async Task ReloadSaved()
    {
        var id=(_checkpoints.SelectedItem as Services.HarnessCheckpoint)?.Id;
        var (checkpoints,modules)=await Task.Run(()=>(_workbench.Checkpoints.List(),Services.HarnessSubassemblyService.List()));
        _checkpoints.ItemsSource=checkpoints;
        _checkpoints.SelectedItem=_checkpoints.Items.OfType<Services.HarnessCheckpoint>().FirstOrDefault(c=>c.Id==id)?? _checkpoints.Items.OfType<Services.HarnessCheckpoint>().FirstOrDefault();
        _modules.ItemsSource=modules;if(_modules.Items.Count>0)_modules.SelectedIndex=0;
    }

    void BuildRelease()
    {
        var p=Tab("Build","Create drawings, BOMs, a wire-cut worksheet, cavity tables, labels, continuity checklist, review report and checksums from one captured revision.",out var r);
        var revision=Field(r,"Release revision","A");
        AddButton(r,"Generate review package…",()=>Run(async()=>
        {
            var dialog=new Microsoft.Win32.OpenFolderDialog{Title="Choose release package destination"};
            if(dialog.ShowDialog(this)!=true)return;
            var label=revision.Text.Trim();var destination=dialog.FolderName;
            // One captured snapshot is both saved as checkpoint "Release <label>" and exported, so
            // the package and that checkpoint come from the same state; cancelling the folder
            // dialog returns before either happens.
            var snapshot=_workbench.Capture();await _workbench.SaveCheckpointAsync("Release "+label,false,snapshot);
            string path=await Task.Run(()=>Services.HarnessReleaseService.Export(snapshot,label,destination));
            SetStatus("Review package created: "+path);
            await ReloadSaved();
        }));
        p.Children.Add(new TextBlock { Text="Review packages retain unresolved findings. Drawing lengths are not approved machine cut lengths; manufacturing allowances and test limits require review.",
            TextWrapping=TextWrapping.Wrap, Margin=new(8), MaxWidth=800, HorizontalAlignment=HorizontalAlignment.Left });
    }

    void BuildModules()
    {
        var p=Tab("Subassemblies","Save selected components and their internal connections. Inserted modules receive fresh IDs and unique names. Formboard modules exclude dimensions, branch decorations, freehand segments and standalone tables.",out var r);
        var name=Field(r,"Module name","Connector pair");
        AddButton(r,"Save canvas selection",()=>Run(async()=>
        {
            // Keys come from the canvas delegate when one is set, otherwise from the workbench
            // edit selection; the capture and name are read on the UI thread before the save moves
            // to the thread pool.
            var capture=_workbench.Capture();var keys=_workbench.CanvasSelection?.Invoke()??_workbench.EditSelection();var module=name.Text;
            await Task.Run(()=>Services.HarnessSubassemblyService.Save(Services.HarnessSubassemblyService.Capture(capture,keys,module)));await ReloadSaved();SetStatus("Subassembly saved.");
        }));
        var stack=new StackPanel();p.Children.Add(stack);
        stack.Children.Add(_modules);
        var row=Row();stack.Children.Add(row);var dx=Field(row,"X offset (points)","50",120);var dy=Field(row,"Y offset (points)","50",120);
        // Despite its name, id holds the selected subassembly itself; the offsets are parsed
        // before the proposal, so bad numbers stop it.
        AddButton(row,"Preview insertion",()=>RunSync(()=>{var id=(_modules.SelectedItem as Services.HarnessSubassembly)??throw new InvalidOperationException("Select a module.");Propose("Insert "+id.Name,s=>Services.HarnessSubassemblyService.Insert(id,s,Number(dx),Number(dy)));}));
        var variant=Field(stack,"Variant name","Alternative");
        AddButton(stack,"Create variant checkpoint",()=>Run(async()=>
        {
            // A blank name is refused, but the Trim below only applies to the stored values; the
            // checkpoint label uses the untrimmed text.
            if(string.IsNullOrWhiteSpace(variant.Text))throw new InvalidOperationException("Enter a variant name.");
            // The parent checkpoint must be saved before the snapshot is mutated, because its Id
            // becomes ParentRevision below.
            var snapshot=_workbench.Capture();var parent=await _workbench.SaveCheckpointAsync("Variant base",false,snapshot);
            // The variant gets a new project Id and a suffixed name, so a project "Main" with
            // variant "Alt" becomes "Main — Alt"; ParentRevision stores the parent Id in uppercase
            // hyphenated form.
            snapshot.Project.Id=Guid.NewGuid();snapshot.Project.Name=$"{snapshot.Project.Name} — {variant.Text.Trim()}";
            snapshot.Project.IxdeLorWorkflow.Variant=variant.Text.Trim();
            snapshot.Project.IxdeLorWorkflow.ParentRevision=parent.Id.ToString("D").ToUpperInvariant();
            await _workbench.SaveCheckpointAsync("Variant "+variant.Text,false,snapshot);await ReloadSaved();SetStatus("Variant checkpoint created. Restore it from Revisions to begin editing.");
        }));
    }

    void BuildAssistant()
    {
        var p=Tab("Assistant","Read a local PDF/image or paste CSV/TSV. Review the transcript and Pin/Signal columns before extracting rows. Source and line references are retained; document contents stay on this PC.",out var row);
        var source=Field(row,"Source reference",width:260); var page=Field(row,"PDF page","1",70); var part=Field(row,"Part number",width:160);
        var split=new Grid(); split.RowDefinitions.Add(new(){Height=new(1,GridUnitType.Star)}); split.RowDefinitions.Add(new(){Height=new(1,GridUnitType.Star)}); p.Children.Add(split);
        var transcript=new TextBox { AcceptsReturn=true, AcceptsTab=true, VerticalScrollBarVisibility=ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility=ScrollBarVisibility.Auto, FontFamily=new("Consolas"), Margin=new(4), Text="Pin\tSignal\n" };
        split.Children.Add(transcript); Grid.SetRow(_pins,1); split.Children.Add(_pins);
        // Any edit to the transcript or the source reference throws away the extracted rows, so a
        // preview always uses rows parsed from the current text, or an empty list if none were
        // parsed since.
        var extracted=new List<Services.HarnessExtractedPin>();
        transcript.TextChanged+=(_,_)=>{extracted=new();_pins.ItemsSource=null;};
        source.TextChanged+=(_,_)=>{extracted=new();_pins.ItemsSource=null;};
        AddButton(row,"Open source…",()=>Run(async()=>
        {
            var dialog=new Microsoft.Win32.OpenFileDialog { Filter="Pin sources|*.pdf;*.png;*.jpg;*.jpeg;*.bmp;*.tif;*.tiff;*.csv;*.tsv;*.txt" };
            if(dialog.ShowDialog(this)!=true)return;
            // Text files are read as they are; anything else goes to ReadLocalAsync with the page
            // number. The checked cast throws for values outside int range and truncates
            // fractions, so 2.7 becomes page 2. Setting the transcript here also clears earlier
            // extracted rows.
            if(new[]{".csv",".tsv",".txt"}.Contains(Path.GetExtension(dialog.FileName).ToLowerInvariant()))
            {
                source.Text=dialog.FileName;transcript.Text=await File.ReadAllTextAsync(dialog.FileName);
            }
            else{var result=await Services.HarnessAssistant.ReadLocalAsync(dialog.FileName,checked((int)Number(page)));source.Text=result.Source;transcript.Text=result.Text;}
        }));
        AddButton(row,"Extract reviewed rows",()=>RunSync(()=>
        {
            extracted=Services.HarnessAssistant.Parse(transcript.Text,source.Text);
            _pins.ItemsSource=extracted;
            SetStatus($"{extracted.Count} pins extracted. Review the rows before previewing insertion.");
        }));
        // Passes whatever is currently extracted, which is empty after any text change until
        // "Extract reviewed rows" runs again.
        AddButton(row,"Preview connector insertion",()=>RunSync(()=>Propose("Insert reviewed pin table",s=>Services.HarnessAssistant.Insert(s,extracted,part.Text))));
    }
    void BuildPerformance()
    {
        var p=Tab("Performance","Local bounded operation timings and UI responsiveness observations. Measurements describe this PC and this project.",out var row);
        AddButton(row,"Benchmark current project",()=>Run(async()=>
        {
            var snapshot=_workbench.Capture();
            // The timed work runs on the thread pool against one captured snapshot; Measure
            // returns the function's result, which is how the built index is reused by the later
            // measurements.
            await Task.Run(()=>
            {
                var diagnostics=Services.HarnessDiagnostics.Shared;
                var index=diagnostics.Measure("Build circuit index",()=>new Services.HarnessCircuitIndex(snapshot));
                diagnostics.Measure("Search circuit index",()=>index.Search("W"));
                // Each wire already reached by an earlier trace is skipped, so each connected
                // circuit is traced once; the measured value is the number of distinct keys
                // visited.
                var visited=new HashSet<Models.HarnessItemKey>();
                diagnostics.Measure("Trace all circuits",()=>
                {foreach(var wire in index.Wires)if(!visited.Contains(wire.Key))visited.UnionWith(index.Trace(wire.Id));return visited.Count;});
                diagnostics.Measure("Encode recovery snapshot",snapshot.Encode);
            });
            _timings.ItemsSource=Services.HarnessDiagnostics.Shared.Recent();SetStatus("Benchmark complete.");
        }));
        AddButton(row,"Refresh timings",()=>_timings.ItemsSource=Services.HarnessDiagnostics.Shared.Recent());
        AddButton(row,"Sample process (5 seconds)…",()=>Run(async()=>
        {
            var save=new Microsoft.Win32.SaveFileDialog { Filter="JSON (*.json)|*.json", FileName="IxdeLor-process-sample.json" };
            if(save.ShowDialog(this)!=true)return;
            SetStatus("Sampling this process’s memory, thread states, and CPU time for five seconds…");
            // The async sampler runs via Task.Run, and its samples are serialized as indented JSON
            // to the chosen file once it finishes.
            var samples=await Task.Run(()=>Services.HarnessDiagnostics.SampleProcessAsync());
            await File.WriteAllTextAsync(save.FileName,Newtonsoft.Json.JsonConvert.SerializeObject(samples,Newtonsoft.Json.Formatting.Indented));
            SetStatus("Process sample saved.");
        }));
        AddButton(row,"Export diagnostics…",()=>RunSync(()=>{var dialog=new Microsoft.Win32.SaveFileDialog{Filter="JSON (*.json)|*.json",FileName="IxdeLor-diagnostics.json"};if(dialog.ShowDialog(this)==true)Services.HarnessDiagnostics.Shared.Export(dialog.FileName);}));
        p.Children.Add(_timings);
    }

    /// <summary>
    /// The selection is copied first because replacing ItemsSource clears the grid selection, and
    /// the SelectionChanged handler then writes that narrower set to the workbench. Matching rows
    /// are re-selected, and the saved set is written back last, so selected wires hidden by the
    /// filter stay selected.
    /// </summary>
    void FilterWires()
    {
        var selected=_workbench.Selection.ToHashSet();
        _wires.ItemsSource=_workbench.Index?.Search(_search.Text);
        foreach(var wire in _wires.Items.OfType<Models.HarnessCircuitWire>())if(selected.Contains(wire.Key))_wires.SelectedItems.Add(wire);
        _workbench.Selection=selected;
    }
    /// <summary>
    /// The preview grid collapses when no proposal is pending, and Apply stays disabled while the
    /// workbench reports Busy.
    /// </summary>
    void RefreshDisplay()
    {
        FilterWires(); _issues.ItemsSource=_workbench.Issues; _preview.ItemsSource=_workbench.Proposal?.Changes;
        _preview.Visibility=_workbench.Proposal is null?Visibility.Collapsed:Visibility.Visible;
        _previewTitle.Text=_workbench.Proposal?.Title??"No pending preview";
        _apply.IsEnabled=_workbench.Proposal is not null&&!_workbench.Busy;
    }
    /// <summary>
    /// The Status event may be raised off the UI thread, so the call is marshalled to the
    /// dispatcher synchronously before the TextBlock is touched.
    /// </summary>
    void SetStatus(string message)
    {
        if(!Dispatcher.CheckAccess()){Dispatcher.Invoke(()=>SetStatus(message));return;}
        _status.Text=message;
    }
    /// <summary>
    /// Parses with the current culture and rejects NaN and infinities; "1e400", for instance,
    /// parses to infinity and is refused.
    /// </summary>
    static double Number(TextBox box)
    {
        if(!double.TryParse(box.Text.Trim(),out var value)||!double.IsFinite(value))throw new InvalidOperationException("Enter a finite number.");
        return value;
    }
    /// <summary>
    /// Any exception becomes the status message; nothing is rethrown, so a failing button leaves
    /// the window running.
    /// </summary>
    void RunSync(Action action)
    {
        try{action();}catch(Exception error){SetStatus(error.Message);}
    }
    /// <summary>
    /// Being async void, this returns to the caller at its first await, so a failure of the
    /// proposal task is reported by Run's catch, not by an enclosing RunSync.
    /// </summary>
    async void Propose(string title,Action<Services.HarnessSnapshot> edit)=>
        await Run(()=>_workbench.ProposeAsync(title,edit));
    async Task Run(Func<Task> action)
    {
        // The wait cursor covers the whole await, and the finally resets Cursor to null so it
        // inherits again even after an error.
        try{Cursor=Cursors.Wait;await action();}
        catch(Exception error){SetStatus(error.Message);}
        finally{Cursor=null;}
    }
}
