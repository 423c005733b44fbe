using System;using System.IO;using System.Collections.Generic;using System.Diagnostics;using System.Linq;using System.Text;using System.Windows;using System.Windows.Controls;using System.Windows.Media;using System.Windows.Shapes;using System.Windows.Media.Animation;using System.Security.Principal;using System.Management;using System.Threading;using System.Text.RegularExpressions;using System.Runtime.InteropServices;
namespace DiskCloner{public static partial class Program{

static FrameworkElement BuildWidthFillFlourish(string colorHex){
var cv=new Canvas(){ClipToBounds=true};
var line=new Line{Y1=54,Y2=54,Stroke=BrH(colorHex),StrokeThickness=3,StrokeDashArray=new DoubleCollection(new double[]{1.5,11}),
StrokeStartLineCap=PenLineCap.Round,StrokeEndLineCap=PenLineCap.Round,Opacity=0.5,IsHitTestVisible=false};
cv.Children.Add(line);Flow(line,1.3);
var dots=new Ellipse[7];
for(int i=0;i<7;i++){
 var c=new Ellipse{Width=10,Height=10,Fill=BrH(colorHex),IsHitTestVisible=false,RenderTransformOrigin=new Point(0.5,0.5)};
 Canvas.SetTop(c,49);
 var st=new ScaleTransform(0.5,0.5);c.RenderTransform=st;
 // Each dot starts 0.16 s after the previous one, so dot 6 starts at 0.96 s and the pulses ripple
 // along the row. X and Y share the same timing, so every dot stays round while it grows from 0.5
 // to 1.35.
 Run(st,ScaleTransform.ScaleXProperty,new DoubleAnimation(0.5,1.35,Sec(1.4)){AutoReverse=true,RepeatBehavior=RepeatBehavior.Forever,BeginTime=TimeSpan.FromSeconds(i*0.16),EasingFunction=new SineEase()});
 Run(st,ScaleTransform.ScaleYProperty,new DoubleAnimation(0.5,1.35,Sec(1.4)){AutoReverse=true,RepeatBehavior=RepeatBehavior.Forever,BeginTime=TimeSpan.FromSeconds(i*0.16),EasingFunction=new SineEase()});
 Run(c,UIElement.OpacityProperty,new DoubleAnimation(0.45,1,Sec(1.4)){AutoReverse=true,RepeatBehavior=RepeatBehavior.Forever,BeginTime=TimeSpan.FromSeconds(i*0.16)});
 dots[i]=c;cv.Children.Add(c);
}
// The line runs from 0 to width minus 24, clamped at 0, and the dots sit at sixths of it. For a
// width of 324, l is 300 and the centres fall at 0, 50, …, 300. Subtracting 5 centres each
// 10-pixel dot on its point.
Action<double> layout=w=>{
 double l=Math.Max(0,w-24);
 line.X1=0;line.X2=l;
 for(int i=0;i<7;i++){double cx=l*(i/6.0);Canvas.SetLeft(dots[i],cx-5);}
};
// SizeChanged follows later resizes, and Loaded applies the first layout from the actual width.
cv.SizeChanged+=(s,e)=>layout(e.NewSize.Width);
cv.Loaded+=(s,e)=>layout(cv.ActualWidth);
return cv;
}

/// <summary>
/// Builds a decorative strip: a dashed line at y=54 and seven pulsing 10-pixel dots whose top of 49
/// puts their centres on that line, all rescaled to the canvas width.
/// </summary>
static Border MakeHero(string kind, out Action<bool> setBusy){
 setBusy = b=>{};
 // A fresh list is exposed in _defer only while BuildScene runs. It is then captured locally and
 // _defer is cleared, so entries added during this build belong to this card alone.
 _defer = new List<Tuple<IAnimatable,DependencyProperty,AnimationTimeline>>();
 var scene = BuildScene(kind);
 var defer = _defer;
 _defer = null;
 if(scene==null) return null;
 var card = new Border{CornerRadius=new CornerRadius(14),BorderThickness=new Thickness(1),BorderBrush=BrH("#DCE6F8"),ClipToBounds=true,Margin=new Thickness(0,0,0,12),IsHitTestVisible=false};
 card.Background = new LinearGradientBrush(Color.FromRgb(238,244,255), Color.FromRgb(246,238,255), 45.0);
 // Kinds accepted by IsPcCareKind get a 108-high icon in an auto column on the left and the
 // flourish in the star column filling the rest. Other kinds get a single centred scene 72 high.
 if(IsPcCareKind(kind)) {
  var iconView = new Viewbox{Stretch=Stretch.Uniform,Height=108,Child=scene,HorizontalAlignment=HorizontalAlignment.Left,Margin=new Thickness(20,0,20,0)};
  var flourish = BuildWidthFillFlourish(CategoryColor(kind));
  var cellH = new Grid{Height=108};
  cellH.ColumnDefinitions.Add(new ColumnDefinition{Width=GridLength.Auto});
  cellH.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(1,GridUnitType.Star)});
  Grid.SetColumn(iconView,0);cellH.Children.Add(iconView);
  Grid.SetColumn(flourish,1);cellH.Children.Add(flourish);
  card.Child = cellH;
 } else {
  card.Child = new Viewbox{Stretch=Stretch.Uniform,Height=72,Child=scene,HorizontalAlignment=HorizontalAlignment.Center};
 }
 // The running flag makes apply idempotent. Asking for the current state, or having no deferred
 // animations, returns at once.
 bool running = false;
 Action<bool> apply = on => {
  if(on == running || defer.Count == 0) return;
  running = on;
  foreach(var j in defer){
   // Turning on caps each timeline at 30 frames per second and starts it on its target. Turning
   // off passes null to BeginAnimation, which removes the animation from that property.
   if(on){ Timeline.SetDesiredFrameRate(j.Item3, 30); j.Item1.BeginAnimation(j.Item2, j.Item3); }
   else { j.Item1.BeginAnimation(j.Item2, null); }
  }
 };
 // The handle is reachable from the card through Tag, while _heroes keeps only a WeakReference to
 // it, so the registry alone does not keep a card alive.
 var handle = new HeroHandle{Root=card,Set=apply};
 card.Tag = handle;
 _heroes.Add(new WeakReference(handle));
 setBusy = apply;
 return card;
}

/// <summary>
/// Switches the hero animations on for 1600 ms when AnimOk allows it. Each call makes its own
/// timer, which stops after its first tick and switches them off only if _isBusy is false.
/// </summary>
static void PulseDiskHero(){
 if(!AnimOk) return;
 HeroBusy(true);
 var tm = new System.Windows.Threading.DispatcherTimer{Interval=TimeSpan.FromMilliseconds(1600)};
 tm.Tick += (s,e)=>{tm.Stop(); if(!_isBusy) HeroBusy(false);};
 tm.Start();
}

static void HookDialogHeroes(){
 // The guard makes the class handler register once. After that it runs on Loaded for every Window
 // except _window.
 if(_heroHooked) return;
 _heroHooked = true;
 EventManager.RegisterClassHandler(typeof(Window), FrameworkElement.LoadedEvent, (RoutedEventHandler)((s,e)=>{
  try{
   var w = s as Window; if(w==null || w==_window) return;
   // A dialog qualifies only if its content is a Grid with at least two rows. The header is the
   // first child Grid in row 0, and the title is the first TextBlock inside it.
   var root = w.Content as Grid; if(root==null || root.RowDefinitions.Count<2) return;
   Grid header = null;
   foreach(UIElement u in root.Children){ var g = u as Grid; if(g!=null && Grid.GetRow(g)==0){ header=g; break; } }
   if(header==null) return;
   string title = "";
   foreach(UIElement u in header.Children){ var tb = u as TextBlock; if(tb!=null){ title=tb.Text; break; } }
   // "shrink" needs an exact title match, while "sysprep" and "bsod" match by prefix. Any other
   // title leaves kind empty and the dialog unchanged.
   string kind = title=="Réduire une partition"?"shrink":title.StartsWith("Préparer ce PC pour un déploiement")?"sysprep":title.StartsWith("Réparation des écrans bleus")?"bsod":"";
   if(kind.Length==0) return;
   Action<bool> hb; var hero = MakeHero(kind, out hb); if(hero==null) return;
   double wah = WorkAreaHeroHeight();
   SetHeroHeight(hero,wah); hero.Margin=new Thickness(26,14,26,0);
   var kids = new List<UIElement>(); foreach(UIElement k in root.Children) kids.Add(k);
   // Every child from row 1 down moves one row lower, and a new auto row at index 1 takes the
   // hero, so the header stays in row 0 above it.
   foreach(UIElement k in kids){ int r=Grid.GetRow(k); if(r>=1) Grid.SetRow(k,r+1); }
   root.RowDefinitions.Insert(1,new RowDefinition{Height=GridLength.Auto});
   Grid.SetRow(hero,1); root.Children.Add(hero);
  }catch{}
 }));
}
/// <summary>
/// Each panel is searched for its title, the first TextBlock of font size 19 or more. The title's
/// parent must be a Grid, and the hero overlay goes into a new row at index 2 of that Grid.
/// </summary>
static void AttachPanelHeroes(Window w){
 string[][] map = new string[][]{
  new string[]{"clonePanel","clone"},
  new string[]{"erasePanel","erase"},
  new string[]{"imagePanel","capture"}
 };
 foreach(var m in map){
  try{
   var panel = w.FindName(m[0]) as DependencyObject; if(panel==null) continue;
   TextBlock title=null;
   var stack = new Stack<DependencyObject>(); stack.Push(panel);
   // This is a depth-first search with an explicit stack, so children are visited in reverse of
   // their logical order.
   while(stack.Count>0 && title==null){
    var o = stack.Pop();
    var tb = o as TextBlock; if(tb!=null && tb.FontSize>=19){ title=tb; break; }
    foreach(object c in LogicalTreeHelper.GetChildren(o)){ var d=c as DependencyObject; if(d!=null) stack.Push(d); }
   }
   var parent = title==null?null:title.Parent as Grid; if(parent==null) continue;
   var overlay = new Grid();
   overlay.Margin=new Thickness(0,0,0,0);
   Action<bool> hb; var hero = MakeHero(m[1], out hb); if(hero==null) continue;
   // La scène va dans sa propre ligne (2), sous la ligne du titre ; les lignes suivantes sont décalées d'une ligne.
   hero.Margin=new Thickness(0,0,0,14);
   overlay.Children.Add(hero);
   // _mainHeroes and _mainSlots are the lists that fit resizes or hides below.
   _mainHeroes.Add(hero);
   _mainSlots.Add(overlay);
   // En mode Deploy, une scène dédiée (restore) remplace celle de la capture.
   if(m[0]=="imagePanel"){
    // The restore scene shares the capture overlay and starts collapsed. It goes into _mainHeroes
    // only, because its slot is already registered. When radioImageDeploy exists, checking it
    // shows restore and hides capture, and unchecking does the reverse.
    Action<bool> hbRestore;
    var restoreHero = MakeHero("restore", out hbRestore);
    if(restoreHero!=null){
     Action sync = null;
     restoreHero.Margin=new Thickness(0,0,0,14);
     overlay.Children.Add(restoreHero);
     _mainHeroes.Add(restoreHero);
     restoreHero.Visibility=Visibility.Collapsed;
     var rbDeploy = w.FindName("radioImageDeploy") as System.Windows.Controls.RadioButton;
     if(rbDeploy!=null){
      sync = delegate(){
       bool deploy = rbDeploy.IsChecked==true;
       hero.Visibility = deploy ? Visibility.Collapsed : Visibility.Visible;
       restoreHero.Visibility = deploy ? Visibility.Visible : Visibility.Collapsed;
      };
      rbDeploy.Checked+=(ss,ee)=>sync();
      rbDeploy.Unchecked+=(ss,ee)=>sync();
     }
    }
   }
   var kids = new List<UIElement>(); foreach(UIElement k in parent.Children) kids.Add(k);
   // Insert at index 2 needs at least two existing row definitions. Otherwise it throws, and the
   // catch moves on to the next panel.
   foreach(UIElement k in kids){ int r=Grid.GetRow(k); if(r>=2) Grid.SetRow(k,r+1); }
   parent.RowDefinitions.Insert(2,new RowDefinition{Height=GridLength.Auto});
   Grid.SetRow(overlay,2); parent.Children.Add(overlay);
  }catch{}
 }
 // Barre des disques : cellule dédiée en ligne 0 du panneau, le reste descend d'une ligne
 try{
  var grid = w.FindName("diskTablePanel") as Grid;
  if(grid!=null){
   Action<bool> hb; var dh = MakeHero("disks", out hb);
   if(dh!=null){
    var slot = new Grid();
    dh.Margin=new Thickness(0,0,0,10);
    slot.Children.Add(dh);
    _mainHeroes.Add(dh);
    _mainSlots.Add(slot);
    var kids = new List<UIElement>(); foreach(UIElement k in grid.Children) kids.Add(k);
    // Every existing child moves down one row, unconditionally, so the disk scene's slot owns row
    // 0 of diskTablePanel.
    foreach(UIElement k in kids) Grid.SetRow(k, Grid.GetRow(k) + 1);
    grid.RowDefinitions.Insert(0, new RowDefinition{Height=GridLength.Auto});
    Grid.SetRow(slot, 0);
    grid.Children.Add(slot);
   }
  }
 }catch{}
 // Hauteur des scènes ajustée à la fenêtre ; masquées s'il ne reste pas de place.
 Action fit = ()=>{
  // When HeroHeightFor gives 0 or less, every slot collapses and each Viewbox is set to height 1.
  // Otherwise every scene takes exactly that height.
  double h = HeroHeightFor(w.ActualHeight, true);
  foreach(var slot in _mainSlots) slot.Visibility = (h>0 ? Visibility.Visible : Visibility.Collapsed);
  foreach(var hr in _mainHeroes){
   var vb = hr.Child as Viewbox;
   if(vb!=null) vb.Height = (h>0 ? h : 1);
  }
 };
 w.SizeChanged+=(s,e)=>fit();
 // fit runs once immediately, again on Loaded, and on every resize.
 w.Loaded+=(s,e)=>fit();fit();
}
/// <summary>
/// The form is a three-column grid: two star columns around a 10-pixel gap. First and last name
/// share row 0, company spans all three columns in row 1, and email and phone share row 2. read
/// returns trimmed copies of the five texts.
/// </summary>
static FrameworkElement BuildContactForm(LicenseContact initial, out Func<LicenseContact> read, out Action<string> focusFor){
 var textPrimary = new SolidColorBrush(Color.FromRgb(27,35,51)); var textSecondary = new SolidColorBrush(Color.FromRgb(91,100,120));
 var borderLight = new SolidColorBrush(Color.FromRgb(213,219,230));
 var accentBrush = new SolidColorBrush(AccentColor);
 var grid = new Grid{Margin=new Thickness(0,0,0,6)};
 grid.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(1,GridUnitType.Star)});
 grid.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(10)});
 grid.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(1,GridUnitType.Star)});
 for(int r=0;r<3;r++) grid.RowDefinitions.Add(new RowDefinition{Height=GridLength.Auto});
 Func<string,int,int,int,string,TextBox> field = (label,row,col,span,value)=>{
  var box = new StackPanel{Margin=new Thickness(0,0,0,8)};
  box.Children.Add(new TextBlock{Text=label,FontSize=11.5,Foreground=textSecondary,Margin=new Thickness(2,0,0,3)});
  // A null initial value shows an empty box rather than failing.
  var tb = new TextBox{FontSize=13.5,Padding=new Thickness(10,7,10,7),BorderBrush=borderLight,BorderThickness=new Thickness(1.5),Foreground=textPrimary,Text=value??""};
  tb.GotKeyboardFocus += (s,e)=>tb.BorderBrush = accentBrush;
  tb.LostKeyboardFocus += (s,e)=>tb.BorderBrush = borderLight;
  box.Children.Add(tb);
  Grid.SetRow(box,row); Grid.SetColumn(box,col); Grid.SetColumnSpan(box,span); grid.Children.Add(box);
  return tb;
 };
 var tFirst = field("Prénom",0,0,1,initial.First);
 var tLast = field("Nom",0,2,1,initial.Last);
 var tCompany = field("Entreprise (facultatif)",1,0,3,initial.Company);
 var tEmail = field("Courriel",2,0,1,initial.Email);
 var tPhone = field("Téléphone",2,2,1,initial.Phone);
 read = ()=>new LicenseContact{First=tFirst.Text.Trim(),Last=tLast.Text.Trim(),Company=tCompany.Text.Trim(),Email=tEmail.Text.Trim(),Phone=tPhone.Text.Trim()};
 focusFor = error=>{
  // The order matters: "Saisissez votre prénom." also contains "nom.", so the first-name test must
  // run before the last-name one. A message that matches nothing focuses the first name.
  var f = error.Contains("prénom") ? tFirst : error.Contains("nom.") || error=="Saisissez votre nom." ? tLast : error.Contains("courriel") ? tEmail : error.Contains("téléphone") ? tPhone : tFirst;
  f.Focus(); f.SelectAll();
 };
 var panel = new StackPanel{Children={grid,new TextBlock{Text="Ces informations servent uniquement à gérer votre licence et à vous contacter (BellaLix).",FontSize=11,Foreground=textSecondary,TextWrapping=TextWrapping.Wrap,Margin=new Thickness(2,0,0,12)}}};
 return panel;
}
static string MaximizeNote(MaximizeResult mx){
 // A null result adds nothing. Every other case starts with two line breaks, and a skip counts as
 // done only when Success is also set.
 if(mx==null) return "";
 if(mx.Skipped && mx.Success) return "\n\nCapacité : la partition Windows occupe déjà toute la capacité du disque.";
 if(mx.Skipped) return "\n\nCapacité : " + mx.Message + " (vous pourrez réessayer depuis la page « Partitions »).";
 if(mx.Success) return "\n\n✔ Capacité : " + mx.Message;
 return "\n\n⚠ Capacité : " + mx.Message + "\nVous pouvez réessayer depuis la page « Partitions ».";
}

// segments de la barre : état actuel du disque
static string SegSize(double bytes){ return PartitionInfo.FormatBytes((ulong)Math.Max(0,bytes)); }
/// <summary>
/// The cursor starts at the first usable byte for GPT, or at 1 MiB otherwise, and walks the
/// partitions by start LBA. A gap of 40 MiB becomes a "free" segment, while a gap of 16 MiB is
/// absorbed. Classification tries Windows (same start), then removal or recovery, then under 1 GiB
/// as system, and anything else as data.
/// </summary>
internal static List<BarSeg> BeforeSegments(MaximizePlan plan){
 var s = new List<BarSeg>();
 var lay = plan.Layout; if(lay==null) return s;
 var rem = new HashSet<long>();
 foreach(var r in plan.ToRemove) rem.Add(r.StartLba);
 long cur = lay.Style=="GPT"?lay.FirstUsableLba*lay.SectorSize:1048576L;
 foreach(var p in lay.Partitions.OrderBy(x=>x.StartLba)){
  if(p.StartBytes - cur > 32L*1024*1024) s.Add(new BarSeg{Bytes=p.StartBytes-cur,Title="Non alloué",Sub=SegSize(p.StartBytes-cur),Kind="free"});
  var seg = new BarSeg{Bytes=p.LengthBytes,Sub=SegSize(p.LengthBytes)};
  if(p.StartBytes==plan.Windows.StartBytes) {seg.Kind="win";seg.Title="Windows";}
  else if(rem.Contains(p.StartLba)||p.IsRecovery) {seg.Kind="rec";seg.Title="Récupération";}
  else if(p.LengthBytes<1024L*1024*1024) {seg.Kind="sys";seg.Title=p.Label.Length>0?p.Label:"Système";}
  else {seg.Kind="data";seg.Title=p.Label.Length>0?p.Label:"Données";}
  s.Add(seg);
  // Taking the maximum keeps the cursor from moving backwards when a partition ends before one
  // already seen.
  cur = Math.Max(cur,p.EndBytes);
 }
 if(plan.UsableEndBytes-cur > 32L*1024*1024) s.Add(new BarSeg{Bytes=plan.UsableEndBytes-cur,Title="Non alloué",Sub=SegSize(plan.UsableEndBytes-cur),Kind="free"});
 return s;
}

// état prévu après (Windows étendu, gain « ajoutés à Windows » ; sans fusion, l'espace libéré apparaît à part)
internal static List<BarSeg> AfterSegments(MaximizePlan plan, bool merge){
 var s = new List<BarSeg>();
 var lay = plan.Layout; if(lay==null) return s;
 var rem = new HashSet<long>();
 double freed = 0; foreach(var r in plan.ToRemove) {rem.Add(r.StartLba); freed += r.LengthBytes;}
 bool addSeparate = !merge && plan.ToRemove.Count>0;
 foreach(var p in lay.Partitions.OrderBy(x=>x.StartLba)){
  // Partitions starting after Windows's last LBA are left out of the planned layout.
  if(p.StartLba > plan.Windows.EndLba) continue;
  if(p.StartBytes==plan.Windows.StartBytes){
   s.Add(new BarSeg{Bytes=p.LengthBytes,Title="Windows",Sub=SegSize(p.LengthBytes),Kind="win"});
   double gain = plan.GainBytes - (addSeparate?freed:0);
   if(gain > 32L*1024*1024) s.Add(new BarSeg{Bytes=gain,Title="+ "+SegSize(gain),Sub="ajoutés à Windows",Kind="new"});
  } else {
   var seg = new BarSeg{Bytes=p.LengthBytes,Sub=SegSize(p.LengthBytes)};
   if(p.LengthBytes<1024L*1024*1024) {seg.Kind="sys";seg.Title=p.Label.Length>0?p.Label:"Système";}
   else {seg.Kind="data";seg.Title=p.Label.Length>0?p.Label:"Données";}
   s.Add(seg);
  }
 }
 if(addSeparate)
  foreach(var r in plan.ToRemove) s.Add(new BarSeg{Bytes=r.LengthBytes,Title="Récupération",Sub=SegSize(r.LengthBytes),Kind="rec"});
 return s;
}
static string SegColor(string kind){
 switch(kind){
  case "win": return AccentHex;
  case "new": return "#2E9E5B";
  case "rec": return "#E08A4A";
  case "sys": return "#8693AB";
  // The default colour serves "data" and any unlisted kind.
  default: return "#6F63C9";
 }
}
/// <summary>
/// Column widths are star fractions of the total bytes, with a floor of 0.035: a 1 GiB segment in
/// 100 GiB would get 0.01 but is drawn at 0.035. A total of zero or less returns an empty bar of
/// the requested height.
/// </summary>
internal static FrameworkElement BuildDiskBar(List<BarSeg> segs, double height){
 var bar = new Grid{Height=height};
 double total = 0; foreach(var s in segs) total += s.Bytes;
 if(total<=0) return bar;
 for(int i=0;i<segs.Count;i++){
  var s = segs[i];
  double frac = s.Bytes/total;
  bar.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(Math.Max(frac,0.035),GridUnitType.Star)});
  // Every cell except the first gets a 2-pixel left margin as a separator.
  var cell = new Grid{Margin=new Thickness(i==0?0:2,0,0,0)};
  if(s.Kind=="free"){
   cell.Children.Add(new Rectangle{Fill=BrH("#F3F6FB"),Stroke=BrH("#9DB3D1"),StrokeDashArray=new DoubleCollection(new double[]{3,3}),StrokeThickness=1.2,RadiusX=6,RadiusY=6});
  } else {
   cell.Children.Add(new Border{Background=BrH(SegColor(s.Kind)),CornerRadius=new CornerRadius(6)});
  }
  // Only segments of at least 8.5% carry text, and every cell gets a tooltip with its title and
  // size.
  if(frac>=0.085){
   var txt = new StackPanel{VerticalAlignment=VerticalAlignment.Center,HorizontalAlignment=HorizontalAlignment.Center,Margin=new Thickness(4,0,4,0)};
   var fg = s.Kind=="free"?BrH("#52617A"):Brushes.White;
   txt.Children.Add(new TextBlock{Text=s.Title,Foreground=fg,FontSize=11.5,FontWeight=FontWeights.SemiBold,TextTrimming=TextTrimming.CharacterEllipsis,HorizontalAlignment=HorizontalAlignment.Center});
   txt.Children.Add(new TextBlock{Text=s.Sub,Foreground=fg,FontSize=10.5,Opacity=0.9,TextTrimming=TextTrimming.CharacterEllipsis,HorizontalAlignment=HorizontalAlignment.Center});
   cell.Children.Add(txt);
  }
  cell.ToolTip = s.Title + " — " + s.Sub;
  Grid.SetColumn(cell,i);
  bar.Children.Add(cell);
 }
 return bar;
}
}}
