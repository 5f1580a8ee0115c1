/*
 * Checks free-text steel size specs against a product name, keeps a bounded per-site message log
 * with a filtered viewer, draws a scrolling strip of placeholder tiles, and handles copying share
 * text with a demo counter. Parse first gets a category from Infer, then rewrites separators,
 * strips and checks a shape prefix, and returns either an Error or normalized names and values.
 * SessionJournal entries are read only through Snapshot, which RunningRecordsPanel calls on every
 * timer tick and merges by time across sites. The marquee's timer, stopwatch and phase move
 * together, so SetItems and Advance are the only ways to change the scroll position.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Printing;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using System.Linq;
using System.IO.Compression;
using System.Globalization;
using System.Xml.XPath;

internal sealed class SteelSectionSpec {
  internal const string RoundProducts="直缝焊管|镀锌钢管|螺旋钢管|镀锌带圆管|无缝钢管|镀锌无缝管|合金管|锅炉管|不锈钢圆管|镀锌螺旋管|钢塑管|涂塑钢管|热浸塑钢管|热扩无缝钢管|热扩钢管|高压锅炉管|滤水管|包塑管|穿线管|吹氧管|声测管|注浆管|架子管|精密光亮管|管线管|石油套管|防腐钢管|球墨铸铁管|精密管|保温钢管|3PE防腐钢管|燃气管|不锈钢无缝管";
  internal const string SquareProducts="方矩管|镀锌方矩管|镀锌带方矩管|无缝方矩管|不锈钢方矩管|椭圆管|镀锌带椭圆管|锥形管|D型管";
  internal static readonly string[] Products="方矩管|直缝焊管|镀锌方矩管|镀锌钢管|镀锌带方矩管|镀锌带圆管|螺旋钢管|直角方矩管|无缝钢管|角钢|黑退管|冷硬管|钢板|圆钢|白钢|扁钢|包塑管|不等边角钢|不锈钢卷板|不锈钢管|不锈钢圆钢|不锈钢复合管|不锈钢板|保温钢管|不锈钢无缝管|不锈钢角钢|不锈钢槽钢|波浪管|C型钢|槽钢|彩涂板|吹氧管|穿线管|翅片管|彩涂卷板|衬塑管件|镀锌无缝管|镀锌带椭圆管|镀锌带钢|镀锌花纹板|镀锌槽钢|镀锌角钢|镀锌扁钢|镀锌螺旋管|镀锌圆钢|镀锌工字钢|镀锌板|镀锌卷板|镀锡卷材|镀锌加工|带钢|大棚管|大棚配件|大小头|打包带|道轨|吊轨U型槽|丁字焊圆管|D型管|丁字焊管|镀锌不等边角钢|镀锌U型钢|镀铝锌卷|镀铜圆钢|镀铜扁钢|镀锌方钢|镀铝锌板|镀铜圆管|镀铜角钢|镀锌铁丝|镀锌钢丝|方钢|防腐保温|法兰|封头|防腐钢管|阀门|工字钢|锅炉管|钢塑管|钢绞线|钢坯|钢轨|光伏支架|光伏配件|钢管加工|管件|管线钢|管线管|管线钢管|钢支撑|橄榄管|盒板|合金管|花纹板|H型钢|合金板|黑退带钢|合金圆钢|护栏管|黑退方矩管|黑退圆管|架子管|卷管|阶梯管|脚手架|光亮管|精密管|几字钢|脚手架配件|精致钢|接地棒|接地极|开平板|矿用U型钢|抗震支架|螺纹钢|螺旋地桩|冷轧带钢|冷镀锌管|冷轧薄板|冷弯角钢|冷弯H型钢|六角钢|冷板|滤水管|冷硬带钢|六角管|L型管|梅花管|锰板|锚具|盲板|马口铁|玛钢管件|内外涂塑管|暖气管|耐磨板|内衬不锈钢复合管|盘螺|P型管|喷漆防腐方矩管|抛丸喷漆|汽车专用管|球墨铸铁管|热扩钢管|热扩无缝钢管|热轧带钢|热轧薄板|容器板|热轧卷板|热轧无缝化钢管|燃气管|热浸塑钢管|声测管|三四通|三角管|3PE防腐钢管|石油套管|石油裂化管|碳结钢|退火薄板|涂塑管|梯形管|涂塑管件|椭圆管|钛合金管件|U型钢|无缝方矩管|弯头|线材|锌铝镁卷板|锌铝镁方矩管|锌铝镁圆管|预埋件|异型管|元宝管|模具钢|翼缘板|中板|Z型钢|中宽带|锥形管|热镀锌加工|冷镀锌加工|喷漆|圆改方|激光切割|相贯线切割|折弯|焊接|打孔|冲压件|涂油|去焊筋|倒角|压槽|抛丸除锈|截尺|出口打包|缩径|开平纵剪|缩头|打眼|拍扁|大棚包塑".Split('|');
  private static readonly string[] RoundQualifiers="热浸塑|不锈钢|大口径|低中压|球墨|铸铁|冷镀|热镀|镀锌|无缝|直缝|螺旋|退火|正火|黑退|冷拔|冷轧|热轧|热扩|精密|光亮|合金|锅炉|流体|结构|输送|高压|低压|中压|化肥|石油|裂化|管线|地质|钻探|液压|支架|船舶|汽车|防腐|保温|涂塑|衬塑|钢塑|声测|注浆|架子|吹氧|穿线|包塑|滤水|优质|普通|厚壁|薄壁|钢|碳".Split('|');
  /// <summary>
  /// ProductAlias and Canonical map in opposite directions: the first turns the short square-tube
  /// names into 方矩管, the second turns 方矩管 or 矩形管 into 方管.
  /// </summary>
  internal static string ProductAlias(string value){return value=="方管"||value=="矩形管"?"方矩管":value;}
  internal static string Canonical(string category){return category=="方矩管"||category=="矩形管"?"方管":category;}
  /// <summary>
  /// Order matters: the substring test runs first, so any name containing a square-tube word
  /// becomes 方管 before the round lists are checked. The shape loop also covers galvanized,
  /// stainless and unequal variants, so 不等边角钢 gives 角钢. Unmatched names fall back to the qualifier
  /// strip and otherwise return "", meaning uncategorized.
  /// </summary>
  internal static string Infer(string product){product=(product??"").Trim();if(product.IndexOf("方管",StringComparison.Ordinal)>=0||product.IndexOf("方矩管",StringComparison.Ordinal)>=0||product.IndexOf("矩形管",StringComparison.Ordinal)>=0)return "方管";if(product=="圆管"||product=="无缝管"||RoundProducts.Split('|').Contains(product)||new []{"黑退圆管","镀铜圆管","锌铝镁圆管","丁字焊圆管"}.Contains(product))return "圆管";if(product=="方管"||product=="矩形管"||SquareProducts.Split('|').Contains(product)||new []{"方矩管","镀锌方矩管","镀锌带方矩管","无缝方矩管","不锈钢方矩管","直角方矩管","黑退方矩管","喷漆防腐方矩管","锌铝镁方矩管"}.Contains(product))return "方管";if(new []{"圆钢","不锈钢圆钢","镀锌圆钢","镀铜圆钢","合金圆钢"}.Contains(product))return "圆钢";if(new []{"钢板","不锈钢板","镀锌板","镀锌花纹板","花纹板","合金板","中板","冷板","开平板","耐磨板","容器板","锰板"}.Contains(product))return "钢板";foreach(var a in new []{"H型钢","角钢","槽钢","工字钢"})if(product==a||product=="镀锌"+a||product=="不锈钢"+a||product=="不等边"+a)return a;return IsQualifiedRound(product)?"圆管":"";}
  /// <summary>
  /// Example: 热镀无缝管 strips to 管, so the root 热镀无缝 is returned. For 钢管 the root 钢 is shorter than
  /// two characters, so the result is "".
  /// </summary>
  internal static string RoundFallback(string product){product=(product??"").Trim();if(!IsQualifiedRound(product)||!product.EndsWith("管",StringComparison.Ordinal))return "";string root=product.Substring(0,product.Length-1);return root.Length>=2?root:"";}
  /// <summary>
  /// Takes the first qualifier in array order, not the longest. The q.Length&lt;rest.Length check
  /// never consumes the whole remainder. Example: 镀锌钢管 → 钢管 → 管 gives true. Names with no
  /// qualifier, or with leftover text other than 管, give false.
  /// </summary>
  private static bool IsQualifiedRound(string product){string rest=product;bool changed=false;while(rest.Length>1){string match=null;foreach(var q in RoundQualifiers){if(q.Length<rest.Length&&rest.StartsWith(q,StringComparison.Ordinal)){match=q;break;}}if(match==null)break;rest=rest.Substring(match.Length);changed=true;}return changed&&rest=="管";}
  internal string Original,Category,Normalized,Error;
  internal bool Confirmed,ModelOnly;
  internal string[] Names=new string[0],Values=new string[0];
  internal bool QueryReady{get{return Error==null;}}
  /// <summary>
  /// Category is never null, because Infer always returns a string. An empty Category is shown as
  /// unclassified.
  /// </summary>
  internal string Summary{get{return Error??((Category.Length==0?"品名不限或未分类":Category)+" · 完整规格 "+Normalized+"；大邱庄按原方向；其他来源仅使用已适配尺寸");}}
  internal static SteelSectionSpec Parse(string raw,string selected,string product){
    // A typed product overrides the dropdown, and the auto-detect choice counts as no product.
    string productValue=string.IsNullOrWhiteSpace(product)?(selected=="自动识别"?"":selected):product;var x=new SteelSectionSpec{Original=raw??"",Category=Infer(productValue)};string s=(raw??"").Trim();
    if(s.Length==0){x.Error="请填写规格";return x;}
    // The length limit is checked on the trimmed input, before separators are rewritten.
    if(s.Length>80){x.Error="规格最多80字符";return x;}
    // Separators with surrounding spaces become ×, and any remaining whitespace runs also become
    // ×. Example: "100 x 50 3" becomes 100×50×3.
    s=Regex.Replace(s,@"\s*[*xX×]\s*","×");
    s=Regex.Replace(s,@"\s+","×");
    // DN is rejected only after normalization, case-insensitively, and only as a leading prefix.
    if(Regex.IsMatch(s,"^DN",RegexOptions.IgnoreCase)){x.Error="DN为公称口径，不能直接当作外径；请核对实际尺寸";return x;}
    string prefix="";
    // Only one leading symbol is stripped. It is kept in Normalized, and H/L are uppercased. A
    // diameter sign implies no category.
    if(Regex.IsMatch(s,@"^[ΦφØø]")){prefix=s.Substring(0,1);s=s.Substring(1);}
    else if(Regex.IsMatch(s,"^[HL]",RegexOptions.IgnoreCase)){prefix=s.Substring(0,1).ToUpperInvariant();s=s.Substring(1);}
    else if(Regex.IsMatch(s,"^[槽工]")){prefix=s.Substring(0,1);s=s.Substring(1);}
    string prefixCategory=prefix=="H"?"H型钢":prefix=="L"?"角钢":prefix=="槽"?"槽钢":prefix=="工"?"工字钢":"";
    // A mismatch is an error only when both the product and the prefix name a category. A prefix
    // alone does not set Category.
    if(x.Category.Length>0&&prefixCategory.Length>0&&prefixCategory!=x.Category){x.Error="规格前缀与品名不一致，请校对";return x;}
    // Confirmed reflects only the product-derived category, so a spec recognized only by its
    // prefix stays unconfirmed.
    x.Confirmed=x.Category.Length>0;
    // Channel and I-beam model numbers end in a letter a–c. Example: 槽10a yields prefix 槽, the
    // single value 10a, and ModelOnly. This path returns before any numeric checks.
    if((x.Category=="槽钢"||x.Category=="工字钢"||prefixCategory=="槽钢"||prefixCategory=="工字钢")&&Regex.IsMatch(s,"^[1-9][0-9]{0,2}(?:\\.[0-9]{1,3})?[a-cA-C]$")){
      x.Normalized=prefix+s;x.Names=new []{"型号"};x.Values=new []{s};x.ModelOnly=true;return x;
    }
    // Consecutive separators produce empty pieces, which then fail the numeric check below.
    string[] p=s.Split('×');if(p.Length>4){x.Error="规格最多4个明确分隔的尺寸";return x;}
    // Each piece must be plain digits with at most six decimals and lie in (0, 10000]. It is
    // reformatted without trailing zeros, so "3.50" becomes 3.5 and "007" becomes 7.
    var v=new string[p.Length];decimal[] dims=new decimal[p.Length];for(int i=0;i<p.Length;i++){decimal d;if(!Regex.IsMatch(p[i],@"^[0-9]+(?:\.[0-9]{1,6})?$")||!decimal.TryParse(p[i],NumberStyles.AllowDecimalPoint,CultureInfo.InvariantCulture,out d)||d<=0||d>10000){x.Error="尺寸须为大于0且不超过10000的数字（最多6位小数）";return x;}dims[i]=d;v[i]=d.ToString("0.######",CultureInfo.InvariantCulture);}
    if(x.Category=="圆管"&&p.Length>2){x.Error="圆管最多填写外径×壁厚";return x;}
    // Example: 20×10 is rejected, because 10×2=20 is not less than 20.
    if(x.Category=="圆管"&&p.Length==2&&dims[1]*2>=dims[0]){x.Error="壁厚必须小于外径的一半";return x;}
    // Values are labeled 尺寸1, 尺寸2 and so on in input order.
    x.Values=v;x.Names=Enumerable.Range(0,v.Length).Select(i=>"尺寸"+(i+1)).ToArray();x.Normalized=prefix+string.Join("×",v);return x;
  }
}
internal sealed class SessionJournal {
  /// <summary>
  /// Time is the local clock at the moment the entry is created.
  /// </summary>
  internal sealed class Entry{internal readonly DateTime Time; internal readonly string Message; internal Entry(string message){Time=DateTime.Now;Message=message;}}
  internal const int Limit=500;
  private readonly object sync=new object();
  private readonly Queue<Entry> entries=new Queue<Entry>();
  /// <summary>
  /// Empty text is ignored. Messages pass through DisplayMessage and are cut to 1000 characters.
  /// The queue drops its oldest entries beyond Limit, and the lock shared with Snapshot keeps the
  /// queue consistent between the two.
  /// </summary>
  internal void Add(string text){if(string.IsNullOrEmpty(text))return;string display=SessionLoginPanel.DisplayMessage(text);if(display.Length>1000)display=display.Substring(0,1000);lock(sync){entries.Enqueue(new Entry(display));while(entries.Count>Limit)entries.Dequeue();}}
  internal Entry[] Snapshot(){lock(sync){return entries.ToArray();}}
}
internal sealed class RunningRecordsPanel:UserControl {
  private readonly SearchSession[] sessions;
  private readonly ComboBox filter=new ComboBox{Name="RecordSiteFilter",DropDownStyle=ComboBoxStyle.DropDownList,Width=240};
  private readonly TextBox records=new TextBox{Name="RunningRecords",Multiline=true,ReadOnly=true,ScrollBars=ScrollBars.Both,WordWrap=false,Dock=DockStyle.Fill};
  private readonly System.Windows.Forms.Timer refresh=new System.Windows.Forms.Timer{Interval=300};
  internal RunningRecordsPanel(SearchSession[] sites){sessions=sites;Dock=DockStyle.Fill;Padding=new Padding(16);
    // Filter index 0 means all sites, and index i+1 means sessions[i], so the combo items must
    // stay in the same order as the array.
    var bar=new FlowLayoutPanel{Dock=DockStyle.Top,Height=44,WrapContents=false};filter.Items.Add("全部");foreach(var s in sites)filter.Items.Add(s.Title);filter.SelectedIndex=0;bar.Controls.Add(filter);bar.Controls.Add(new Label{Text="本次运行记录，关闭后不保留 · 每站最多500条",AutoSize=true,Margin=new Padding(12,7,0,0)});
    Controls.Add(records);Controls.Add(bar);filter.SelectedIndexChanged+=delegate{RefreshRecords();};refresh.Tick+=delegate{RefreshRecords();};VisibleChanged+=delegate{if(Visible)RefreshRecords();};SteelTheme.Apply(this);}
  /// <summary>
  /// Does nothing off the UI thread or before the handle exists. The stable OrderBy keeps
  /// same-second entries in site order. Text is replaced only when it changed, so a 300 ms tick
  /// does not reset the scroll on every pass; after a change it jumps to the end.
  /// </summary>
  internal void RefreshRecords(){if(IsDisposed||!IsHandleCreated||InvokeRequired)return;int index=filter.SelectedIndex;string text=string.Join(Environment.NewLine,sessions.SelectMany((site,i)=>site.Journal.Snapshot().Where(e=>index<=0||index==i+1).Select(e=>new{site,e})).OrderBy(x=>x.e.Time).Select(x=>x.e.Time.ToString("yyyy-MM-dd HH:mm:ss")+"  ["+x.site.Title+"]  "+x.e.Message).ToArray());if(records.Text!=text){records.Text=text;records.SelectionStart=records.TextLength;records.ScrollToCaret();}}
  /// <summary>
  /// Refuses to run unless offline preview is on, and adds one synthetic entry to each site.
  /// </summary>
  internal void PreparePreview(){if(!SteelTheme.OfflinePreview)throw new InvalidOperationException("仅离线预览。");foreach(var site in sessions)site.Journal.Add("合成演示记录：未登录、未联网、未启动更新。");RefreshRecords();}
  /// <summary>
  /// The refresh timer runs only while a window handle exists.
  /// </summary>
  protected override void OnHandleCreated(EventArgs e){base.OnHandleCreated(e);RefreshRecords();refresh.Start();}
  protected override void OnHandleDestroyed(EventArgs e){refresh.Stop();base.OnHandleDestroyed(e);}
  protected override void Dispose(bool disposing){if(disposing){refresh.Dispose();}base.Dispose(disposing);}
}
internal sealed class AccountAdMarquee:Control {
  /// <summary>
  /// One full loop takes CycleSeconds whatever the item count. Example: with 3 items the period is
  /// 720 px, scrolled at 18 px/s.
  /// </summary>
  private const int TileWidth=240;internal const double CycleSeconds=40;
  private string[] items;private double phase;private bool released;
  private readonly System.Windows.Forms.Timer timer=new System.Windows.Forms.Timer{Interval=20};private readonly Stopwatch clock=new Stopwatch();
  internal AccountAdMarquee(string position,int count){
    SetStyle(ControlStyles.UserPaint|ControlStyles.ResizeRedraw|ControlStyles.AllPaintingInWmPaint|ControlStyles.OptimizedDoubleBuffer,true);
    AccessibleName=position+"循环占位广告";AccessibleDescription="本地空位，无链接、网络或跟踪";
    SetItems(Enumerable.Range(1,count).Select(i=>position+"广告位 "+i.ToString("00")+" · 空位"));
    // Each tick advances by the real time since the last tick and then restarts the clock, so the
    // speed does not depend on timer jitter.
    timer.Tick+=delegate{Advance(clock.Elapsed.TotalSeconds);clock.Restart();Invalidate();};
  }
  internal int ItemCount{get{return items.Length;}}
  internal bool AnimationRunning{get{return !released&&timer.Enabled;}}
  internal double Offset{get{return phase;}}
  /// <summary>
  /// Replacing the items resets the scroll to the start.
  /// </summary>
  internal void SetItems(IEnumerable<string> values){items=(values??Enumerable.Empty<string>()).ToArray();phase=0;clock.Restart();UpdateAnimation();Invalidate();}
  /// <summary>
  /// Negative time is treated as zero, and the modulo wraps the phase. Example: a period of 720
  /// with phase 710, advanced 1 s, gives 728 % 720 = 8.
  /// </summary>
  internal void Advance(double seconds){double period=items.Length*(double)TileWidth;if(period<=0)return;phase=(phase+Math.Max(0,seconds)*period/CycleSeconds)%period;}
  /// <summary>
  /// Once disposed, visibility or handle changes can no longer restart the timer.
  /// </summary>
  private void UpdateAnimation(){if(released)return;if(Visible&&IsHandleCreated&&items.Length>0){clock.Restart();timer.Start();}else{timer.Stop();clock.Reset();}}
  protected override void OnVisibleChanged(EventArgs e){base.OnVisibleChanged(e);UpdateAnimation();}
  protected override void OnHandleCreated(EventArgs e){base.OnHandleCreated(e);UpdateAnimation();}
  protected override void OnHandleDestroyed(EventArgs e){timer.Stop();clock.Reset();base.OnHandleDestroyed(e);}
  /// <summary>
  /// first is the item at the left edge, and gap is how far it is shifted off-screen. Example:
  /// phase 250 gives first 1 and gap -10. Controls shorter than 12 px draw nothing.
  /// </summary>
  protected override void OnPaint(PaintEventArgs e){base.OnPaint(e);if(items.Length==0||Height<12)return;int first=(int)(phase/TileWidth);float gap=-(float)(phase%TileWidth);var state=e.Graphics.Save();e.Graphics.SetClip(ClientRectangle);e.Graphics.SmoothingMode=SmoothingMode.AntiAlias;
    // Tiles are drawn until one starts past the right edge. Each 240 px slot holds a 232 px card
    // inset 4 px, and item indices wrap by modulo.
    for(int i=0;gap+i*TileWidth<Width;i++){var r=new RectangleF(gap+i*TileWidth+4,4,232,Height-8);using(var p=RoundedGeometry.Outline(r,8))using(var b=new SolidBrush(Color.White))using(var pen=new Pen(SteelTheme.Line)){e.Graphics.FillPath(b,p);e.Graphics.DrawPath(pen,p);}TextRenderer.DrawText(e.Graphics,items[(first+i)%items.Length],Font,Rectangle.Round(r),SteelTheme.Accent,TextFormatFlags.HorizontalCenter|TextFormatFlags.VerticalCenter|TextFormatFlags.SingleLine|TextFormatFlags.NoPrefix|TextFormatFlags.PreserveGraphicsClipping);}
    e.Graphics.Restore(state);}
  /// <summary>
  /// The released flag keeps the timer from being disposed twice and blocks later restarts.
  /// </summary>
  protected override void Dispose(bool disposing){if(disposing&&!released){released=true;timer.Stop();timer.Dispose();clock.Stop();}base.Dispose(disposing);}
}
internal sealed class SoftwareShareModel {
  internal int DemoDownloads{get;private set;}
  private readonly string shareLink;
  internal const string ShareText="有工具，快人一步!";
  internal const string PublishedDownloadLink="https://download.steeltool.example/latest";
  internal const string DemoNotice="演示数据，不计入真实推荐或权益";
  internal const string CampaignText="推荐用户下载使用，获得免费广告位，数量有限先到先得。";
  internal string RealDownloads{get{return "真实推荐下载次数：未接入 / 待核验";}}
  /// <summary>
  /// Reports a missing link when the configured value was null or blank after trimming.
  /// </summary>
  internal string LinkDisplay{get{return shareLink.Length==0?"分享链接未配置":shareLink;}}
  internal SoftwareShareModel():this(PublishedDownloadLink){}
  internal SoftwareShareModel(string configuredLink){shareLink=(configuredLink??"").Trim();}
  internal string CopyLink(Action<string> writeClipboard){
    // With no link, the clipboard is left untouched.
    if(shareLink.Length==0)return "分享链接未配置，未更改剪贴板。";
    return Copy(ShareText+Environment.NewLine+shareLink,writeClipboard,"分享文案和链接已复制；复制不计为下载。");
  }
  internal string CopyText(Action<string> writeClipboard){return Copy(ShareText,writeClipboard,"分享文案已复制；复制不计为下载。");}
  /// <summary>
  /// A null writer or any exception from it returns the failure message instead of throwing.
  /// </summary>
  private static string Copy(string value,Action<string> writeClipboard,string success){
    try{if(writeClipboard==null)throw new InvalidOperationException();writeClipboard(value);return success;}
    catch{return "复制失败，请重试；未记录下载或发放权益。";}
  }
  /// <summary>
  /// Stops at int.MaxValue so the demo count cannot overflow.
  /// </summary>
  internal void SimulateDownload(){if(DemoDownloads<int.MaxValue)DemoDownloads++;}
  internal void ResetDemo(){DemoDownloads=0;}
}
