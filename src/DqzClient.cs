/*
 * Runs a public stock search against one remote site and turns each JSON result page into StockRow
 * records for display. Search builds the form body with Payload, waits so that request starts are
 * at least two seconds apart, posts the form, reads the body up to a size cap and hands the text
 * to Parse. Parse rejects any response whose shape differs from what it expects rather than
 * returning partial data, and it caps paging at page 3. Two simple panels follow: one sends the
 * user to the query screen and the other to a contact action. StockRow is the shared record type
 * that the grid binds to.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Globalization;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.RegularExpressions;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Printing;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Diagnostics;
using System.Web;
using System.Web.Script.Serialization;

 /// <summary>
 /// Login and Refresh always throw, so callers can use only Search from this IRefreshClient.
 /// </summary>
 sealed class DqzClient:IRefreshClient{
readonly HttpClient http;
readonly Stopwatch clock=Stopwatch.StartNew();
/// <summary>
/// Starting at -2000 makes the first wait in Search 2000-(elapsed+2000), which is zero or less, so
/// the first request goes out immediately.
/// </summary>
long lastStart=-2000L;
/// <summary>
/// Redirects and cookies are turned off, so a redirect comes back as a non-success status and
/// Search raises an error.
/// </summary>
internal DqzClient():this(new HttpClientHandler{AllowAutoRedirect=false,UseCookies=false}){}
internal DqzClient(HttpMessageHandler handler){
http=new HttpClient(handler);
http.Timeout=TimeSpan.FromSeconds(45);
}
public Task Login(string account,string password,CancellationToken token){
throw new InvalidOperationException("大邱庄现货网使用公开查询，无需登录。");}
public Task Refresh(CancellationToken token,Action<string> log){
throw new InvalidOperationException("大邱庄现货网不提供资源刷新功能。");}
internal async Task<StockPage> Search(StockQuery q,int page,CancellationToken token){
var payload=Payload(q,page);
// Wait time is measured between request starts. For example, if the last start was at 5000 ms and
// the clock now reads 5600 ms, the call waits 1400 ms.
long wait=2000-(clock.ElapsedMilliseconds-lastStart);
if(wait>0)await Task.Delay((int)wait,token).ConfigureAwait(false);
token.ThrowIfCancellationRequested();
// The start time is recorded after the delay and before the POST, so a slow response does not
// lengthen the next wait.
lastStart=clock.ElapsedMilliseconds;
using(var body=new FormUrlEncodedContent(payload))
using(var response=await http.PostAsync("https://www.dqzgg.com/api/search/data",body,token).ConfigureAwait(false)){
if(!response.IsSuccessStatusCode)throw new InvalidOperationException("大邱庄公开查询未成功，HTTP "+(int)response.StatusCode+"；本站停止，不自动重试。");
// This check rejects early only when the server declares a length; the loop below enforces the
// same 8,000,000-byte cap when the header is missing or wrong.
if(response.Content.Headers.ContentLength>8000000)throw new InvalidOperationException("大邱庄响应超过安全上限，本站停止。");
using(Stream input=await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
using(var output=new MemoryStream()){
var buffer=new byte[8192];int count;
while((count=await input.ReadAsync(buffer,0,buffer.Length,token).ConfigureAwait(false))>0){
if(output.Length+count>8000000)throw new InvalidOperationException("大邱庄响应超过安全上限，本站停止。");
output.Write(buffer,0,count);
}
return Parse(Encoding.UTF8.GetString(output.ToArray()),page);
}
}}
/// <summary>
/// Validation and the page limit are checked first, so pages above 3 are refused before any request
/// is built.
/// </summary>
internal static Dictionary<string,string> Payload(StockQuery q,int page){
q.Validate(page);
if(page>3)throw new InvalidOperationException("大邱庄官网最多加载3页，未请求更多页。");
var product=SteelSectionSpec.ProductAlias(q.Product);
// The multiplication sign in the spec is replaced with '*', for example 20×20 becomes 20*20.
var spec=q.FullSpec.Replace('×','*');
       string kind;
       // The product type is "3" when the aliased product is in the square list, "2" when it is in
       // the round list, and "1" otherwise; the square list is checked first.
       if(SteelSectionSpec.SquareProducts.Split('|').Contains(product))kind="3";
       else if(SteelSectionSpec.RoundProducts.Split('|').Contains(product))kind="2";
       else kind="1";
       var f=new{product_id=product,inventory_factory_show_name=q.Company,inventory_spec=spec,inventory_producing_area=q.Origin,arrive_type="0",sale_type="0",sale_check="100",inventory_material=q.Material,inventory_wall_thickness_min=0,inventory_wall_thickness_max=0,inventory_piece_min=0,inventory_piece_max=0,inventory_tolerance_min=0,inventory_tolerance_max=0,product_type=kind,sorting="",is_stock_purchasing="2"};
// The filter object goes as serialized JSON inside the "json" form field, beside the list type,
// the invariant-culture page number and an empty token.
return new Dictionary<string,string>{{"type","inventory_list"},{"json",new JavaScriptSerializer().Serialize(f)},{"pageNo",page.ToString(CultureInfo.InvariantCulture)},{"token",""}};}
internal static StockPage Parse(string text,int page){
   if(page<1||page>3)throw new InvalidOperationException("大邱庄页码超出官网范围。");
   Dictionary<string,object> root;
   try{root=new JavaScriptSerializer{MaxJsonLength=8000000}.DeserializeObject(text) as Dictionary<string,object>;}catch(ArgumentException){throw new InvalidOperationException("大邱庄返回非预期数据，本站停止，不自动重试。");}
   // Value turns the code into a string, so a numeric 200 and the string "200" both pass.
   if(root==null||Value(root,"code")!="200")throw new InvalidOperationException("大邱庄未接受公开查询；如需登录、验证码或遇限频，请到官网处理，本站停止，不自动重试。");
      object value;
      var data=root.TryGetValue("data",out value)?value as Dictionary<string,object>:null;
      if(data==null||!data.TryGetValue("list",out value)||!(value is object[]))throw new InvalidOperationException("大邱庄库存列表结构变化，查询不完整。");
      int pageCount;long rows;
      // pageCount and rowCount must both parse as non-negative numbers, otherwise the whole page
      // is rejected.
      if(!int.TryParse(Value(data,"pageCount"),out pageCount)||pageCount<0||!long.TryParse(Value(data,"rowCount"),out rows)||rows<0)throw new InvalidOperationException("大邱庄分页信息缺失或变化，查询不完整。");
      var items=new List<StockRow>();
      foreach(var raw in(object[])value){
      var row=raw as Dictionary<string,object>;
      if(row==null)throw new InvalidOperationException("大邱庄库存条目结构变化。");
      // The merchant name falls back to the inventory-level field when the factory field is empty.
      var id=Value(row,"factory_id");var company=Value(row,"factory_show_name");if(company.Length==0)company=Value(row,"inventory_factory_show_name");
      var spec=Value(row,"inventory_spec");var product=Value(row,"inventory_name");
      // The id must be 1 to 30 digits because it is appended to the merchant page URL.
      if(!Regex.IsMatch(id,"^\\d{1,30}$")||company.Length==0||spec.Length==0||product.Length==0)throw new InvalidOperationException("大邱庄库存缺少商家或规格，查询不完整。");
      items.Add(new StockRow{来源="大邱庄现货网",类型="现",商家=company,品种=product,规格=spec,材质=Value(row,"inventory_material"),产地=Value(row,"inventory_producing_area"),数量=Quantity(row),价格=Value(row,"inventory_price"),电话=ContactNumbers.Merge(new[]{Value(row,"factory_tel"),Value(row,"factory_phone")}.SelectMany(x=>x.Split(','))),手机=ContactNumbers.Merge(Value(row,"factory_contact").Split(',')),更新时间=Timestamp(Value(row,"inventory_add_time")),商家网页="https://www.dqzgg.com/factory/index.html?id="+id});
   }
     bool hasRows=items.Count>0;
       // There is a next page only when this page had rows and is below 3. Page 3 with rows
       // carries a note that results stop there. Total is left null.
       return new StockPage{Rows=items,HasNext=hasRows&&page<3,Total=null,SourceLimit=page==3&&hasRows?"大邱庄官网最多加载3页，已停止；仅展示已加载范围，不代表全站完整结果。":null};}
/// <summary>
/// Missing keys and null values give "". Other values are converted with invariant culture and
/// trimmed.
/// </summary>
static string Value(Dictionary<string,object> row,string key){
object value;
return row.TryGetValue(key,out value)&&value!=null?Convert.ToString(value,CultureInfo.InvariantCulture).Trim():"";
}
/// <summary>
/// Each non-empty count is labelled and the labelled parts are joined: piece 5 and branch 20 give
/// "件：5；支：20", piece alone gives "件：5", and neither gives "".
/// </summary>
static string Quantity(Dictionary<string,object> row){
return string.Join("；",new[]{
new[]{"inventory_piece","件"},
new[]{"inventory_branch","支"}
}.Select(x=>Value(row,x[0]).Length==0?"":x[1]+"："+Value(row,x[0])).Where(x=>x.Length>0).ToArray());
}
/// <summary>
/// Non-numeric values, negative values and values above 253402271999 are returned unchanged. Other
/// values are Unix seconds shown at UTC+8, so 0 becomes "1970-01-01 08:00:00".
/// </summary>
static string Timestamp(string value){
long seconds;
if(!long.TryParse(value,out seconds)||seconds<0||seconds>253402271999)return value;
DateTimeOffset epoch=new DateTimeOffset(1970,1,1,0,0,0,TimeSpan.Zero);
DateTimeOffset local=epoch.AddSeconds(seconds);
return local.ToOffset(TimeSpan.FromHours(8)).ToString("yyyy-MM-dd HH:mm:ss",CultureInfo.InvariantCulture);
}
/// <summary>
/// Disposing the HttpClient also disposes the handler it was built with.
/// </summary>
public void Dispose(){http.Dispose();}
}
/// <summary>
/// The button runs the query callback supplied by the owner, and the theme is applied last, after
/// every child control has been added.
/// </summary>
sealed class PublicPlatformPanel:UserControl{
internal PublicPlatformPanel(Action query){
Name="DqzPlatformPanel";Dock=DockStyle.Fill;Padding=new Padding(24);
var stack=new FlowLayoutPanel{Dock=DockStyle.Fill,FlowDirection=FlowDirection.TopDown,WrapContents=false};
stack.Controls.Add(SteelTheme.Heading("大邱庄现货网 · 公开货源查询"));
stack.Controls.Add(new Label{Text="无需账号；在货源查询中填写规格后，点击一键查询。\n不提供登录或资源刷新功能。遵守官网最多3页的加载范围；失败不代表无货。",AutoSize=true,MaximumSize=new Size(700,0),Margin=new Padding(0,0,0,16)});
var go=new SteelButton{Text="前往货源查询",AutoSize=true,Tag="primary"};go.Click+=delegate{query();};stack.Controls.Add(go);
Controls.Add(stack);SteelTheme.Apply(this);
}
}
/// <summary>
/// Same layout as the public panel, but the button invokes the contact callback.
/// </summary>
sealed class PendingPlatformPanel:UserControl{
internal PendingPlatformPanel(Action contact){
Name="PendingPlatformPanel";Dock=DockStyle.Fill;Padding=new Padding(24);
var stack=new FlowLayoutPanel{Dock=DockStyle.Fill,FlowDirection=FlowDirection.TopDown,WrapContents=false};
stack.Controls.Add(SteelTheme.Heading("联系我添加平台"));
stack.Controls.Add(new Label{Text="如需接入其他现货平台，请通过联系我提供平台名称和官网地址。",AutoSize=true,MaximumSize=new Size(700,0),Margin=new Padding(0,0,0,16)});
var go=new SteelButton{Text="联系我",AutoSize=true,Tag="primary"};go.Click+=delegate{contact();};stack.Controls.Add(go);
Controls.Add(stack);SteelTheme.Apply(this);
}
}
sealed class StockRow{
public string 来源 {get;set;}
public string 类型 {get;set;}
public string 品种 {get;set;}
public string 产地 {get;set;}
public string 规格 {get;set;}
public string 材质 {get;set;}
public string 数量 {get;set;}
public string 价格 {get;set;}
public string 商家 {get;set;}
[System.ComponentModel.Browsable(false)]
public string 电话 {get;set;}
[System.ComponentModel.Browsable(false)]
public string 手机 {get;set;}
public string 联系电话 {get{return ContactNumbers.Merge(new[]{电话,手机});}}
public string 标记 {get;set;}
public string 备注 {get;set;}
public string 更新时间 {get;set;}
                public string 商家网页 {get;set;}
                public string 仓库 {get;set;}
}
