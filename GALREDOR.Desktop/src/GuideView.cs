/*
 * Shows a help guide inside a WPF control. LoadAsync parses the guide bytes and keeps only topics
 * that map to a known area, dropping administration areas unless RequiresAdmin is set. It then
 * records a hash of the bytes and fills the chapter list. Selecting a chapter runs Rebuild, which
 * builds a fresh FlowDocument grouped in the fixed area order, with numbered steps, notes and any
 * embedded illustration. Reader resizes re-cap illustration widths, and Dispose clears the loaded
 * state, after which LoadAsync throws.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Controls;

namespace GALREDOR.Desktop;
/// <summary>Native, indexed user help.  No web engine and no networking.</summary>
internal sealed class GuideView : UserControl, IDisposable
{
 internal const string Complete = "Vollständig";
 /// <summary>
 /// This order sets both the chapter list order and the section order in the reader; entries
 /// starting with "Administration" are filtered out when RequiresAdmin is false.
 /// </summary>
 private static readonly string[] areas=["Modmanagement","Backup & Recovery","Administration","Administration · Publisher","Administration · Piloten-Rollout","Administration · Freigaben","Administration · Diagnose","Einstellungen"];
 /// <summary>
 /// Fallback by topic Id for topics whose Category is not one of the areas; a topic found in
 /// neither is dropped.
 /// </summary>
 private static readonly Dictionary<string,string> legacyAreas=new(){["paths"]="Einstellungen",["official"]="Einstellungen",["category-off"]="Einstellungen",["update"]="Einstellungen",["diagnosis"]="Einstellungen",["autostart"]="Einstellungen",["import"]="Modmanagement",["activate"]="Modmanagement",["remove"]="Modmanagement",["ic"]="Modmanagement",["waiting"]="Modmanagement",["moved"]="Modmanagement"};
 /// <summary>
 /// These Ids are skipped before any area mapping, even when their category is a known area.
 /// </summary>
 private static readonly HashSet<string> removed=["start","login","unavailable","quit","logout","uninstall","privacy"];
 /// <summary>
 /// Built once for the type and shared by every view; the bitmaps are frozen in LoadIllustrations.
 /// </summary>
 private static readonly Dictionary<string,System.Windows.Media.Imaging.BitmapSource> illustrations=LoadIllustrations();
 private GALREDOR.Protocol.NativeGuide? guide;
 private bool disposed;
 internal bool RequiresAdmin{get;}
 internal string DocumentHash{get;private set;}=string.Empty;
 internal bool Ready{get;private set;}
 internal int TopicCount=>guide?.Topics.Count??0;
 internal int DisplayedTopics{get;private set;}
 internal ComboBox Chapters{get;}
 internal RichTextBox Reader{get;}
 /// <summary>
 /// requiresAdmin is passed to NativeGuide.Read and also decides in LoadAsync whether
 /// administration areas are kept.
 /// </summary>
 internal GuideView(bool requiresAdmin)
 {
  RequiresAdmin=requiresAdmin;
  // Code-built layout: the chapter choice above a read-only reader that fills the rest.
  Chapters=new ComboBox{Margin=new(0,0,0,16),HorizontalAlignment=System.Windows.HorizontalAlignment.Left,MinWidth=260};
  Reader=new RichTextBox{IsReadOnly=true,IsDocumentEnabled=true,BorderThickness=new(0),Background=System.Windows.Media.Brushes.Transparent,
   VerticalScrollBarVisibility=ScrollBarVisibility.Auto,Document=new System.Windows.Documents.FlowDocument()};
  Chapters.SelectionChanged+=OnChaptersSelectionChanged;
  Reader.SizeChanged+=OnReaderSizeChanged;
  Reader.Loaded+=OnReaderLoaded;
  var layout=new DockPanel{LastChildFill=true};
  DockPanel.SetDock(Chapters,Dock.Top);
  layout.Children.Add(Chapters);
  layout.Children.Add(Reader);
  Content=layout;
 }
 /// <summary>
 /// Throws until the reader's template has been applied, because only then does its visual tree
 /// contain a ScrollViewer.
 /// </summary>
 internal ScrollViewer Scroller=>FindScroll(Reader)??throw new InvalidOperationException("Help reader template not ready");
 internal Task LoadAsync(byte[] bytes)
 {
  if(disposed)throw new OperationCanceledException();
  GALREDOR.Protocol.NativeGuide parsed=GALREDOR.Protocol.NativeGuide.Read(bytes,RequiresAdmin);
  var topics=new List<GALREDOR.Protocol.GuideTopic>();
  foreach(var t in parsed.Topics)
  {
   if(removed.Contains(t.Id))continue;
   // Example: a topic with an unknown category and Id "import" gets "Modmanagement"; the same
   // topic with any Id missing from legacyAreas gets null and is skipped.
   string? area=areas.Contains(t.Category)?t.Category:legacyAreas.TryGetValue(t.Id,out var mapped)?mapped:null;
   if(area is null||(!RequiresAdmin&&area.StartsWith("Administration",StringComparison.Ordinal)))continue;
   // Copied with the mapped category so Matches and Rebuild only ever see names from areas.
   topics.Add(new(){Id=t.Id,Category=area,Title=t.Title,Steps=t.Steps,Notes=t.Notes});
  }
  // Throws before any field is assigned, so a guide loaded earlier stays in place.
  if(topics.Count==0)throw new InvalidDataException("No supported help areas");
  guide=new(){Audience=parsed.Audience,Updated=parsed.Updated,Topics=topics};
  DocumentHash=GALREDOR.Protocol.Wire.Hash(bytes);
  // "Administration" is listed whenever any "Administration · " subarea has topics, because the
  // filter uses Matches rather than plain equality.
  Chapters.ItemsSource=new[]{Complete}.Concat(areas.Where(a=>topics.Any(t=>Matches(t,a)))).ToArray();
  // Selecting the first entry raises SelectionChanged, which runs Rebuild.
  Chapters.SelectedIndex=0;
  Ready=true;
  return Task.CompletedTask;
 }
 /// <summary>
 /// A topic in "Administration · Diagnose" therefore appears under that chapter and also under
 /// "Administration".
 /// </summary>
 private static bool Matches(GALREDOR.Protocol.GuideTopic topic,string area)=>area==Complete||topic.Category==area||
  (area=="Administration"&&topic.Category.StartsWith("Administration · ",StringComparison.Ordinal));
 private void Rebuild()
 {
  if(disposed||guide is null||Chapters.SelectedItem is not string area)return;
  var matches=guide.Topics.Where(t=>Matches(t,area)).ToArray();
  // With Complete selected this equals TopicCount.
  DisplayedTopics=matches.Length;
  var document=new System.Windows.Documents.FlowDocument{PagePadding=new(0)};
  // Groups follow the order of areas, not of the topics; areas without matches get no section, and
  // topics keep their load order within a group.
  foreach(var group in areas.Select(a=>new{Area=a,Topics=matches.Where(t=>t.Category==a).ToArray()}).Where(g=>g.Topics.Length>0))
  {
   var section=new System.Windows.Documents.Section{Margin=new(0,0,0,26)};
   section.Blocks.Add(Paragraph(group.Area,12,0,12));
   foreach(var topic in group.Topics)
   {
    var chapter=new System.Windows.Documents.Section{Margin=new(0,0,0,22)};
    chapter.Blocks.Add(Paragraph(topic.Title,22,0,12));
    for(int i=0;i<topic.Steps.Count;i++)chapter.Blocks.Add(Paragraph($"{i+1}. {topic.Steps[i]}",14,0,8));
    foreach(var note in topic.Notes)chapter.Blocks.Add(Paragraph(note,14,10,0));
    if(illustrations.TryGetValue(topic.Id,out var image))
    {
     // The cap sits 40 units below the reader width but never below 1; DownOnly lets the image
     // shrink but never grow past its own width. Before layout ActualWidth is 0, so the cap is 1
     // until the first SizeChanged.
     var visual=new Image{Source=image,Stretch=System.Windows.Media.Stretch.Uniform,StretchDirection=System.Windows.Controls.StretchDirection.DownOnly,HorizontalAlignment=System.Windows.HorizontalAlignment.Left,Width=image.Width,MaxWidth=Math.Max(1,Reader.ActualWidth-40)};
     System.Windows.Automation.AutomationProperties.SetName(visual,$"Beispielansicht: {group.Area}");
     chapter.Blocks.Add(new System.Windows.Documents.BlockUIContainer(visual){Margin=new(0,12,0,8)});
     chapter.Blocks.Add(Paragraph("Beispielansicht",12,0,0));
    }
    section.Blocks.Add(chapter);
   }
   document.Blocks.Add(section);
  }
  Reader.Document=document;
  // Every rebuild replaces the whole document, so the view returns to the top.
  Reader.ScrollToHome();
 }
 private void ResizeIllustrations()
 {
  // Walks exactly the nesting Rebuild creates: area sections, then topic sections, then image
  // containers.
  foreach(var group in Reader.Document.Blocks.OfType<System.Windows.Documents.Section>())
   foreach(var chapter in group.Blocks.OfType<System.Windows.Documents.Section>())
    foreach(var container in chapter.Blocks.OfType<System.Windows.Documents.BlockUIContainer>())
     if(container.Child is Image image)image.MaxWidth=Math.Max(1,Reader.ActualWidth-40);
 }
 private static Dictionary<string,System.Windows.Media.Imaging.BitmapSource> LoadIllustrations()
 {
  var result=new Dictionary<string,System.Windows.Media.Imaging.BitmapSource>();
  // Only these Ids can ever carry an illustration; a missing resource is skipped silently.
  foreach(var name in new[]{"ic","update"})
  {
   using var stream=typeof(GuideView).Assembly.GetManifestResourceStream($"GALREDOR.Help.{name}.png");
   if(stream is null)continue;
   var image=new System.Windows.Media.Imaging.BitmapImage();
   // OnLoad reads the whole stream during EndInit, so the using can dispose it after each pass;
   // Freeze makes the bitmap shareable.
   image.BeginInit();image.CacheOption=System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;image.StreamSource=stream;image.EndInit();
   image.Freeze();result.Add(name,image);
  }
  return result;
 }
 private static System.Windows.Documents.Paragraph Paragraph(string text,double size,double top,double bottom)
 {
  var paragraph=new System.Windows.Documents.Paragraph{FontSize=size,Margin=new(0,top,0,bottom)};
  // Inlines come from BrandTextBlock.AppendBrandText rather than a single plain Run.
  GALREDOR.Presentation.BrandTextBlock.AppendBrandText(paragraph.Inlines,text);
  return paragraph;
 }
 private static ScrollViewer? FindScroll(System.Windows.DependencyObject root)
 {
  // Depth-first search that returns the first ScrollViewer found, including the root itself.
  if(root is ScrollViewer scroll)return scroll;
  int count=System.Windows.Media.VisualTreeHelper.GetChildrenCount(root);
  for(int i=0;i<count;i++)
  {
   if(FindScroll(System.Windows.Media.VisualTreeHelper.GetChild(root,i))is{} found)return found;
  }
  return null;
 }
 public void Dispose()
 {
  // disposed is set first, because clearing ItemsSource raises SelectionChanged and Rebuild must
  // then return early.
  if(disposed)return;disposed=true;Ready=false;guide=null;Chapters.ItemsSource=null;Reader.Document=new System.Windows.Documents.FlowDocument();
  DocumentHash=string.Empty;DisplayedTopics=0;
 }
 private void OnChaptersSelectionChanged(object sender,SelectionChangedEventArgs e)=>Rebuild();
 private void OnReaderSizeChanged(object sender,System.Windows.SizeChangedEventArgs e)=>ResizeIllustrations();
 private void OnReaderLoaded(object sender,System.Windows.RoutedEventArgs e)
 {
  // Does nothing if the template has produced no ScrollViewer.
  if(FindScroll(Reader) is{} scroll)GALREDOR.Presentation.PageScrolling.SetIsPage(scroll,true);
 }
}
