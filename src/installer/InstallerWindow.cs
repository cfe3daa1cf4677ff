/*
 * A WPF installer window draws every control on a fixed 1120×700 canvas and moves between the
 * states ready, settings, running, complete and error, kept in a string field. Each state change,
 * dot click and 120 ms timer tick calls Paint, which rebuilds the artwork, headings, buttons,
 * progress bar and visibility from that state, the stopwatch time and the measured progress. The
 * primary button checks the options, runs an InstallSession and takes its phase and progress
 * events back onto the dispatcher. In preview mode nothing is installed: Paint fakes a 26-second
 * run and then switches to complete. Result starts at 1 and is set to 0 on success or to 2 on
 * failure.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;
using System.Windows.Automation;

namespace IxvoTro.InstallerStudio {
 internal sealed class InstallerWindow : Window {
  /// <summary>
  /// Shown while running, one headline per chapter index 0 to 2, as chosen in Paint.
  /// </summary>
  static readonly string[] Headlines = {
   "连接设备，\n专注实验。",
   "留下每一次\n探索的记录。",
   "让工作台，\n随需生长。"
  };
  /// <summary>
  /// Every position in this class is in these design coordinates, and the Viewbox scales the whole
  /// stage to the real window size.
  /// </summary>
  internal readonly Canvas Stage = new Canvas { Width=1120,Height=700,ClipToBounds=true };
  readonly InstallerOptions options;
  readonly bool preview;
  readonly Stopwatch clock = Stopwatch.StartNew();
  /// <summary>
  /// Ticks drive the chapter slideshow, the preview's fake progress and the artwork drift, since
  /// Paint reads the clock on each call.
  /// </summary>
  readonly DispatcherTimer timer = new DispatcherTimer { Interval=TimeSpan.FromMilliseconds(120) };
  readonly Image artwork = new Image { Width=1120,Height=700,IsHitTestVisible=false };
  /// <summary>
  /// Quadrants of scenes.png: index 0 for ready, complete and error, 2 for settings, and 1 to 3 for
  /// running chapters 0 to 2.
  /// </summary>
  readonly BitmapSource[] scenes = new BitmapSource[4];
  readonly TextBlock heading,subtitle,status,percent,version,destination;
  readonly Button primary,secondary,details;
  readonly Canvas settings = new Canvas { Width=570,Height=440 },progress = new Canvas { Width=470,Height=130 };
  readonly Border track,fill;readonly TextBox path;
  readonly RadioButton currentUser,allUsers;readonly CheckBox shortcut,launch;readonly Button[] dots = new Button[3];
  readonly Border notice;readonly TextBlock noticeText;
  string state="ready",phaseText="正在准备安装",lastError="";
  /// <summary>
  /// art and chapter start at -1 so the first Paint always sets the image and heading;
  /// manualChapter and manualAt keep a dot click in force for 8 seconds; measured is the highest
  /// progress fraction reported so far.
  /// </summary>
  bool busy,installed;double startedAt,measured;int art=-1,chapter=-1,manualChapter=-1;double manualAt;
  internal int Result=1;

  internal InstallerWindow(InstallerOptions options,bool preview){
   this.options=options;this.preview=preview;
   Title=preview?"IxvoTro 安装设计预览（不会安装）":"IxvoTro 安装";
   WindowStyle=WindowStyle.None;ResizeMode=ResizeMode.NoResize;
   // Takes the smallest of 1120, 92% of the work area width, and the width that fits 90% of its
   // height at a 1.6 ratio. For a 1366×728 work area that is min(1120, 1256.7, 1048.3), so 1048.3
   // wide and 655.2 high.
   Width=Math.Min(1120,Math.Min(SystemParameters.WorkArea.Width*.92,SystemParameters.WorkArea.Height*.9*1.6));
   Height=Width/1.6;WindowStartupLocation=WindowStartupLocation.CenterScreen;
   Background=Ink("#f8f6ef");Foreground=Ink("#0b2248");FontFamily=new FontFamily("Microsoft YaHei");
   TextOptions.SetTextFormattingMode(Stage,TextFormattingMode.Display);
   // The stage has the same 1.6 ratio, so uniform stretch fills the window with no bars.
   Content=new Viewbox{Stretch=Stretch.Uniform,Child=Stage};Stage.Background=Background;
   var sheet=Load("scenes.png");int sw=sheet.PixelWidth/2,sh=sheet.PixelHeight/2;
   // Splits the sheet into a 2×2 grid: i%2 picks the column and i/2 the row, so i=3 is the
   // lower-right quadrant. Each crop is frozen before it is stored.
   for(int i=0;i<4;i++){var c=new CroppedBitmap(sheet,new Int32Rect(i%2*sw,i/2*sh,sw,sh));c.Freeze();scenes[i]=c;}
   artwork.Stretch=Stretch.UniformToFill;Place(Stage,artwork,0,0);
   // Over the left 650 px the fill is the opaque background colour, which fades to transparent at
   // the right edge so the text stays readable over the artwork.
   Place(Stage,new Rectangle{Width=650,Height=700,IsHitTestVisible=false,Fill=new LinearGradientBrush(new GradientStopCollection{new GradientStop(Color.FromArgb(255,248,246,239),0),new GradientStop(Color.FromArgb(250,248,246,239),.67),new GradientStop(Color.FromArgb(0,248,246,239),1)},new Point(0,0),new Point(1,0))},0,0);
   // With no system title bar, this strip lets the user drag the window. It ends at x=1000, left
   // of the window buttons at 1022 and 1068.
   var drag=new Border{Width=1000,Height=132,Background=Brushes.Transparent};drag.MouseLeftButtonDown+=(s,e)=>{if(e.LeftButton==MouseButtonState.Pressed)DragMove();};Place(Stage,drag,0,0);
   var logo=new Image{Source=Load("logo.png"),Width=178,Height=124,Stretch=Stretch.Uniform,IsHitTestVisible=false};Icon=logo.Source;Place(Stage,logo,50,20);
   Place(Stage,new Rectangle{Width=1,Height=48,Fill=Ink("#6b7a90")},249,56);
   var logoText=Text("IxvoTro",29,false);logoText.FontFamily=new FontFamily("Georgia");Place(Stage,logoText,273,60);
   Place(Stage,WindowButton(false),1022,10);Place(Stage,WindowButton(true),1068,10);
   heading=Text("",76,true);heading.FontFamily=new FontFamily("SimSun");heading.LineHeight=100;heading.Width=570;Place(Stage,heading,54,180);
   subtitle=Text("",22,false);subtitle.Width=590;Place(Stage,subtitle,55,410);
   primary=ActionButton("立即安装  →",310,62,true,PrimaryClick);Place(Stage,primary,55,485);
   secondary=ActionButton("安装设置  ⌄",220,42,false,SecondaryClick);Place(Stage,secondary,100,555);
   destination=Text("",15,false);destination.Foreground=Ink("#63728c");Place(Stage,destination,55,614);
   version=Text("",13,false);version.Foreground=Ink("#6b7890");Place(Stage,version,55,661);
   Place(Stage,settings,55,235);Place(settings,Text("安装位置",16,false),0,0);
   // When upgrading an existing install, the path, the browse button and the scope choice are
   // locked.
   path=new TextBox{Text=options.Destination,Width=350,Height=40,FontSize=16,Padding=new Thickness(10,6,10,6),Background=Ink("#fbfaf6"),Foreground=Foreground,BorderBrush=Ink("#8c9aac"),IsReadOnly=options.Existing};AutomationProperties.SetName(path,"安装位置");Place(settings,path,0,30);
   var browse=ActionButton("更改",86,40,false,Browse);browse.BorderBrush=Ink("#536b91");browse.IsEnabled=!options.Existing;Place(settings,browse,364,30);
   currentUser=new RadioButton{Content="仅当前用户",GroupName="scope",IsChecked=!options.AllUsers,FontSize=16,IsEnabled=!options.Existing};
   allUsers=new RadioButton{Content="所有用户",GroupName="scope",IsChecked=options.AllUsers,FontSize=16,IsEnabled=!options.Existing};
   // Choosing a scope overwrites the path with that scope's default folder.
   Place(settings,currentUser,0,104);Place(settings,allUsers,200,104);currentUser.Checked+=(s,e)=>ScopeChanged(false);allUsers.Checked+=(s,e)=>ScopeChanged(true);
   var scopeHint=Text(options.Existing?"升级沿用现有目录和安装范围。":"所有用户安装需要管理员权限。",13,false);scopeHint.Foreground=Ink("#718099");Place(settings,scopeHint,0,139);
   shortcut=new CheckBox{Content="创建桌面快捷方式",IsChecked=true,FontSize=16};Place(settings,shortcut,0,185);
   launch=new CheckBox{Content="完成后启动 IxvoTro",IsChecked=false,FontSize=16};Place(settings,launch,0,226);
   Place(Stage,progress,55,474);status=Text("",17,false);status.Width=470;Place(progress,status,0,0);
   track=new Border{Width=435,Height=8,Background=Ink("#c4c9ce"),CornerRadius=new CornerRadius(4),ClipToBounds=true};
   fill=new Border{Width=0,Height=8,Background=Ink("#123b6c"),CornerRadius=new CornerRadius(4),HorizontalAlignment=HorizontalAlignment.Left};track.Child=fill;Place(progress,track,0,39);
   percent=Text("",15,false);Place(progress,percent,450,30);
   details=ActionButton("查看安装详情",142,35,false,ShowDetails);details.FontSize=14;Place(progress,details,0,68);
   // index is a per-iteration copy, so each lambda pins its own chapter rather than the final loop
   // value.
   for(int i=0;i<3;i++){int index=i;dots[i]=ActionButton("●",30,28,false,()=>{manualChapter=index;manualAt=clock.Elapsed.TotalSeconds;Paint();});dots[i].FontSize=12;AutomationProperties.SetName(dots[i],"宣传画面 "+(i+1));Place(progress,dots[i],165+i*30,72);}
   var noticeStack=new StackPanel{Margin=new Thickness(24)};
   noticeText=Text("",16,false);noticeText.TextWrapping=TextWrapping.Wrap;noticeStack.Children.Add(noticeText);
   var noticeOk=ActionButton("返回",110,38,true,()=>notice.Visibility=Visibility.Hidden);
   noticeOk.Margin=new Thickness(0,20,0,0);noticeStack.Children.Add(noticeOk);
   notice=new Border{Width=700,MaxHeight=460,Background=Ink("#fcfaf3"),BorderBrush=Ink("#b9c3cd"),BorderThickness=new Thickness(1),Child=new ScrollViewer{Content=noticeStack,VerticalScrollBarVisibility=ScrollBarVisibility.Auto},Visibility=Visibility.Hidden};
   Place(Stage,notice,210,160);
   // The window cannot close while an install is writing; the user is told to minimize it instead.
   Closing+=(s,e)=>{if(busy){e.Cancel=true;Notify("正在安装，请等待当前写入操作结束。你可以将窗口最小化。");}};
   // While minimized, ticks skip the repaint.
   Closed+=(s,e)=>timer.Stop();timer.Tick+=(s,e)=>{if(WindowState!=WindowState.Minimized)Paint();};
   // Paint runs once before Loaded, so the first frame already shows the ready state.
   Loaded+=(s,e)=>{primary.Focus();timer.Start();};Paint();
  }

  /// <summary>
  /// Any state change hides an open notice and gives focus back to the primary button.
  /// </summary>
  void SetState(string next){state=next;notice.Visibility=Visibility.Hidden;Paint();primary.Focus();}
  /// <summary>
  /// All-users gives CommonApplicationData\IxvoTro; per-user gives
  /// LocalApplicationData\Programs\IxvoTro, replacing any folder picked with Browse.
  /// </summary>
  void ScopeChanged(bool machine){if(options.Existing)return;options.AllUsers=machine;path.Text=System.IO.Path.Combine(Environment.GetFolderPath(machine?Environment.SpecialFolder.CommonApplicationData:Environment.SpecialFolder.LocalApplicationData),machine?"IxvoTro":@"Programs\IxvoTro");}
  void Browse(){using(var d=new System.Windows.Forms.FolderBrowserDialog{Description="选择 IxvoTro 安装目录",SelectedPath=path.Text})if(d.ShowDialog()==System.Windows.Forms.DialogResult.OK)path.Text=d.SelectedPath;}
  /// <summary>
  /// The checks run in order: ignore while busy, launch once installed, and otherwise start a fake
  /// run in preview. A failed validation only shows a notice and leaves the state as it is.
  /// </summary>
  async void PrimaryClick(){
   if(busy)return;if(installed){if(preview)Close();else StartInstalled(true);return;}if(preview){startedAt=clock.Elapsed.TotalSeconds;busy=true;SetState("running");return;}
   try{options.Destination=path.Text;options.AllUsers=allUsers.IsChecked==true;options.ValidateForInstall();}catch(Exception ex){Notify(ex.Message);return;}options.DesktopShortcut=shortcut.IsChecked==true;
   // Progress, the chapter override and the last error are cleared so a retry starts from zero.
   busy=true;measured=0;chapter=-1;manualChapter=-1;startedAt=clock.Elapsed.TotalSeconds;lastError="";phaseText="正在准备安装";SetState("running");
   // The Phase and Progress handlers post to the dispatcher, so the session may raise them off the
   // UI thread.
   try{using(var session=new InstallSession(options)){session.Phase+=Phase;session.Progress+=Progress;await session.Run();}
    installed=true;Result=0;busy=false;SetState("complete");if(launch.IsChecked==true)StartInstalled(false);
   }catch(Win32Exception ex){busy=false;if(ex.NativeErrorCode==1223){SetState("settings");Notify("已取消管理员权限请求，尚未开始安装。");}else Fail(ex);}catch(Exception ex){busy=false;Fail(ex);}
  }
  void Fail(Exception ex){Result=2;lastError=ex.Message;SetState("error");}
  /// <summary>
  /// Files are verified before the executable starts, and the window closes only after a successful
  /// start. Any failure shows in the notice.
  /// </summary>
  void StartInstalled(bool close){try{if(!options.VerifyInstalled())throw new IOException("安装文件校验未通过，请重新运行安装包。");Process.Start(new ProcessStartInfo(System.IO.Path.Combine(options.Destination,options.ExecutableName)){UseShellExecute=true,WorkingDirectory=options.Destination});if(close)Close();}catch(Exception ex){Notify("暂时无法启动 IxvoTro。\n"+ex.Message);}}
  /// <summary>
  /// Appends the last error message, if any, below the install summary.
  /// </summary>
  void ShowDetails(){Notify((preview?"这是界面演示，不会执行安装。":"IxvoTro "+options.Version+"\n安装位置："+options.Destination+"\n"+phaseText+"\n进度来自实际解包字节；完成前最多显示 99%。")+(lastError.Length==0?"":"\n\n"+lastError));}
  void Notify(string text){noticeText.Text=text;notice.Visibility=Visibility.Visible;}
  /// <summary>
  /// Maps session phase names to display text; any other name shows the preparing text.
  /// </summary>
  void Phase(string value){Dispatcher.BeginInvoke(new Action(()=>{phaseText=value=="extracting"?"正在解包应用文件":value=="copying"?"正在保存应用文件":value=="installed"?"正在确认安装结果":"正在准备安装";Paint();}));}
  /// <summary>
  /// Math.Max keeps the bar from moving backwards if a smaller value arrives later.
  /// </summary>
  void Progress(double value){Dispatcher.BeginInvoke(new Action(()=>{measured=Math.Max(measured,value);Paint();}));}

  void Paint(){
   // Reduced mode applies when client-area animation is off or high contrast is on. It suppresses
   // the fade and the drift.
   double elapsed=clock.Elapsed.TotalSeconds;bool reduced=!SystemParameters.ClientAreaAnimation||SystemParameters.HighContrast;
   // Ends a preview run 26 seconds after it started, using the same span as the fake progress
   // below.
   if(preview&&state=="running"&&elapsed-startedAt>=26){busy=false;installed=true;Result=0;state="complete";}
   bool running=state=="running",settingsState=state=="settings",complete=state=="complete",failed=state=="error";
   // While running, the chapter advances every 8 seconds: 19 s gives 19/8=2.375, so 2, and 25 s
   // gives 3%3=0. A dot clicked under 8 seconds ago takes precedence. In other states the chapter
   // is 0.
   int chapterNow=running?manualChapter>=0&&elapsed-manualAt<8?manualChapter:(int)((elapsed-startedAt)/8)%3:0;int artNow=running?chapterNow+1:settingsState?2:0;
   // The image changes only when the scene index does. The old fade is cleared and a 500 ms fade
   // from .45 to 1 runs unless reduced or not yet loaded.
   if(art!=artNow){art=artNow;artwork.Source=scenes[art];artwork.BeginAnimation(UIElement.OpacityProperty,null);if(!reduced&&IsLoaded)artwork.BeginAnimation(UIElement.OpacityProperty,new DoubleAnimation(.45,1,TimeSpan.FromMilliseconds(500)));}
   // A slow vertical bob of at most ±1.2 px, switched off in reduced mode and in settings.
   artwork.RenderTransform=new TranslateTransform(0,reduced||settingsState?0:Math.Sin(elapsed*.35)*1.2);
   // While running, the heading is reassigned only on a chapter change; in other states it is set
   // on every call.
   if(chapter!=chapterNow||!running){chapter=chapterNow;heading.Text=settingsState?"按你的习惯安装。":complete?"准备就绪，\n开始探索。":failed?"安装暂未完成。":running?Headlines[chapterNow]:"实验有序，\n灵感自由。";}
   heading.FontSize=settingsState?45:running?63:failed?55:76;heading.LineHeight=settingsState?62:running?84:100;Canvas.SetTop(heading,settingsState?153:180);
   subtitle.Text=complete?"IxvoTro 已安装完成。":failed?"查看安装详情，解决问题后可重试。":"让设备、实验与团队协同工作。";subtitle.Visibility=settingsState||running?Visibility.Hidden:Visibility.Visible;Canvas.SetTop(subtitle,complete?405:failed?300:410);
   settings.Visibility=settingsState?Visibility.Visible:Visibility.Hidden;primary.Visibility=running?Visibility.Hidden:Visibility.Visible;primary.Content=complete?"启动 IxvoTro  →":failed?"重试安装  →":settingsState?"开始安装  →":options.Existing?"升级 IxvoTro  →":"立即安装  →";Canvas.SetTop(primary,settingsState?555:failed?380:485);
   secondary.Visibility=running?Visibility.Hidden:Visibility.Visible;secondary.Content=complete?"关闭":settingsState?"收起设置  ⌃":"安装设置  ⌄";Canvas.SetTop(secondary,settingsState?614:failed?460:555);
   destination.Text="安装位置  "+options.Destination;destination.Visibility=running||settingsState||complete||failed?Visibility.Hidden:Visibility.Visible;version.Text=preview?"设计预览 · 不会执行安装":options.Version+" 预览版 · Windows x64";
   // Preview progress is elapsed/26, capped at .99, so 13 s gives .5, a 217.5 px fill and "50%".
   // Real progress uses measured, and flooring means .999 still shows 99%.
   progress.Visibility=running||failed?Visibility.Visible:Visibility.Hidden;Canvas.SetTop(progress,failed?523:474);double next=preview&&running?Math.Min(.99,(elapsed-startedAt)/26):measured;fill.Width=435*next;percent.Text=next>0?Math.Floor(next*100).ToString("0")+"%":"";status.Text=failed?"安装未完成，请查看详情":preview?"动效演示 · 不会安装":phaseText;AutomationProperties.SetName(track,"真实解包进度 "+percent.Text);
   for(int i=0;i<3;i++){dots[i].Foreground=Ink(i==chapterNow?"#123b6c":"#a4b3c0");dots[i].Visibility=running?Visibility.Visible:Visibility.Hidden;}
  }
  /// <summary>
  /// After install this closes with Result 0; before install it toggles between settings and ready.
  /// </summary>
  void SecondaryClick(){if(installed){Result=0;Close();}else SetState(state=="settings"?"ready":"settings");}
  /// <summary>
  /// Fixes a still frame for a mode: unknown modes such as "device" or "records" count as running
  /// and pick chapter 0 or 1, other modes pick 2. Progress is set to .66, the start is moved 10 s
  /// back, and the fade is stopped at full opacity.
  /// </summary>
  internal void CaptureState(string mode){state=mode=="settings"||mode=="ready"||mode=="complete"||mode=="error"?mode:"running";installed=mode=="complete";measured=.66;busy=false;startedAt=clock.Elapsed.TotalSeconds-10;manualChapter=mode=="device"?0:mode=="records"?1:2;manualAt=clock.Elapsed.TotalSeconds;Paint();artwork.BeginAnimation(UIElement.OpacityProperty,null);artwork.Opacity=1;}
  static SolidColorBrush Ink(string value){return(SolidColorBrush)new BrushConverter().ConvertFromString(value);}    
  static TextBlock Text(string text,double size,bool bold){return new TextBlock{Text=text,FontSize=size,Foreground=Ink("#0b2248"),FontWeight=bold?FontWeights.Bold:FontWeights.Normal};}
  static void Place(Canvas parent,UIElement child,double x,double y){Canvas.SetLeft(child,x);Canvas.SetTop(child,y);parent.Children.Add(child);}
  /// <summary>
  /// OnLoad caching decodes the whole stream before the using block disposes it; freezing makes the
  /// image shareable.
  /// </summary>
  static BitmapImage Load(string name){var image=new BitmapImage();using(var s=Assembly.GetExecutingAssembly().GetManifestResourceStream(name)){image.BeginInit();image.CacheOption=BitmapCacheOption.OnLoad;image.StreamSource=s;image.EndInit();image.Freeze();}return image;}
  Button WindowButton(bool close){var b=ActionButton(close?"×":"−",40,35,false,close?new Action(Close):delegate{WindowState=WindowState.Minimized;});b.FontSize=25;AutomationProperties.SetName(b,close?"关闭安装窗口":"最小化安装窗口");return b;}
  /// <summary>
  /// Replaces the default template with a rounded Border bound to the button's background and
  /// border. Keyboard focus recolours the border and hover dims the button to .85 opacity.
  /// </summary>
  static Button ActionButton(string text,double width,double height,bool primary,Action action){var b=new Button{Content=text,Width=width,Height=height,FontSize=primary?25:19,Foreground=primary?Ink("#fcfaf2"):Ink("#123b6c"),Background=primary?Ink("#103766"):Brushes.Transparent,BorderBrush=Brushes.Transparent,BorderThickness=new Thickness(1),Cursor=Cursors.Hand};var t=new ControlTemplate(typeof(Button));var bd=new FrameworkElementFactory(typeof(Border));bd.SetValue(Border.CornerRadiusProperty,new CornerRadius(7));bd.SetValue(Border.BackgroundProperty,new TemplateBindingExtension(Control.BackgroundProperty));bd.SetValue(Border.BorderBrushProperty,new TemplateBindingExtension(Control.BorderBrushProperty));bd.SetValue(Border.BorderThicknessProperty,new TemplateBindingExtension(Control.BorderThicknessProperty));var pr=new FrameworkElementFactory(typeof(ContentPresenter));pr.SetValue(FrameworkElement.HorizontalAlignmentProperty,HorizontalAlignment.Center);pr.SetValue(FrameworkElement.VerticalAlignmentProperty,VerticalAlignment.Center);bd.AppendChild(pr);t.VisualTree=bd;var tr=new Trigger{Property=UIElement.IsKeyboardFocusedProperty,Value=true};tr.Setters.Add(new Setter(Control.BorderBrushProperty,Ink("#4380b2")));t.Triggers.Add(tr);var mo=new Trigger{Property=UIElement.IsMouseOverProperty,Value=true};mo.Setters.Add(new Setter(UIElement.OpacityProperty,.85));t.Triggers.Add(mo);b.Template=t;b.Click+=delegate{action();};return b;}
 }
}
