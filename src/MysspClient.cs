/*
 * Drives a JSON HTTP API. Login posts the credentials, picks one returned company, either
 * automatically or through a callback, and keeps the access token and company id in fields.
 * Refresh needs those fields: it lists the first stock page, sends one update-all-dates request,
 * then re-lists up to four times until every row's updateAt begins with today's UTC+8 date. Every
 * call goes through ApiRequest, which rejects non-success statuses and any reply whose code is not
 * "200". Dispose clears the stored token and id.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

internal sealed class MysspClient:IRefreshClient,IDisposable{
static readonly Uri Api=new Uri("https://api.mysteelpipe.com/");
readonly HttpClient client;
readonly Func<object[],string>chooseCompany;
string accessToken,compId;
/// <summary>
/// With redirects off, a 3xx reply comes back as is and fails the success check in ApiRequest.
/// </summary>
internal MysspClient(Func<object[],string>choose):this(choose,new HttpClientHandler{AllowAutoRedirect=false}){}
internal MysspClient(Func<object[],string>choose,HttpMessageHandler handler){
chooseCompany=choose;
client=new HttpClient(handler){Timeout=TimeSpan.FromSeconds(30)};
client.DefaultRequestHeaders.CacheControl=new CacheControlHeaderValue{NoCache=true};
}
internal static Dictionary<string,object>Object(object value){var d=value as Dictionary<string,object>;
if(d==null)throw new InvalidOperationException("网站返回结构变化，已停止。");return d;}
static object Required(Dictionary<string,object>obj,string key){object v;
if(!obj.TryGetValue(key,out v)||v==null)throw new InvalidOperationException("网站返回缺少必要字段，已停止。");return v;}
/// <summary>
/// Accepts only 1 to 30 digits: a numeric 12345 becomes "12345" and passes, while "12a" throws.
/// </summary>
static string Id(object value){string id=Convert.ToString(value,CultureInfo.InvariantCulture);
if(!System.Text.RegularExpressions.Regex.IsMatch(id,@"^\d{1,30}$"))throw new InvalidOperationException("公司标识异常，已停止。");return id;}
internal async Task<Dictionary<string,object>>ApiRequest(string path,object body,bool post,CancellationToken token){
using(var request=new HttpRequestMessage(post?HttpMethod.Post:HttpMethod.Get,new Uri(Api,path))){
request.Headers.Authorization=new AuthenticationHeaderValue("Basic",Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes("CLIENT_ID:CLIENT_SECRET")));
// The header is added without validation, which is why Login rejects tokens containing CR or LF.
if(accessToken!=null)request.Headers.TryAddWithoutValidation("Dobo-Auth","bearer "+accessToken);
if(body!=null)request.Content=new StringContent(new JavaScriptSerializer().Serialize(body),System.Text.Encoding.UTF8,"application/json");
using(var response=await client.SendAsync(request,token)){
// The request is sent once and never retried; failure stops before the body is read.
if(!response.IsSuccessStatusCode)throw new InvalidOperationException("第二个网站 HTTP "+(int)response.StatusCode+"，已停止；不会重发更新请求。");
string text=await response.Content.ReadAsStringAsync();
Dictionary<string,object>obj;
// Malformed JSON surfaces here as ArgumentException. A valid non-object reply throws from Object
// and passes through uncaught.
try{var serializer=new JavaScriptSerializer();serializer.MaxJsonLength=4000000;obj=Object(serializer.DeserializeObject(text));
}catch(ArgumentException){throw new InvalidOperationException("网站返回非预期数据，已停止。");}
// The code is compared as text, so numeric 200 and string "200" both pass.
if(Convert.ToString(Required(obj,"code"))!="200")throw new InvalidOperationException("第二个网站未接受操作或登录已失效，已停止。请先在官网核对账号、会员状态和操作限制。");
return obj;}}}
public async Task Login(string account,string password,CancellationToken token){
var request=new Dictionary<string,object>();
try{
request.Add("account",account);request.Add("password",password);request.Add("grantType","password");
var first=await ApiRequest("/dobo-auth/logFront",request,true,token);
object[] companies=Required(first,"data") as object[];
if(companies==null||companies.Length==0)throw new InvalidOperationException("账号未返回可用公司，请到官网检查。");
// One company is taken directly. For several, the callback gets the raw array, and null or empty
// means cancel.
string selected=companies.Length==1?Id(Required(Object(companies[0]),"compId")):chooseCompany(companies);
if(string.IsNullOrEmpty(selected))throw new OperationCanceledException(token);selected=Id(selected);
// Rechecks that the id, whether chosen or returned by the callback, appears in the account's own
// list.
bool found=false;foreach(object item in companies)if(Id(Required(Object(item),"compId"))==selected)found=true;
if(!found)throw new InvalidOperationException("选择的公司不在当前账号列表中。");request["compId"]=selected;
var response=await ApiRequest("/dobo-auth/token",request,true,token);
var data=Object(Required(response,"data"));string returned=Id(Required(data,"compId"));
// The server must confirm the same company before any token is kept.
if(returned!=selected)throw new InvalidOperationException("登录公司与选择不一致，已停止。");
accessToken=Convert.ToString(Required(data,"accessToken"));
if(string.IsNullOrWhiteSpace(accessToken)||accessToken.IndexOfAny(new[]{'\r','\n'})>=0)throw new InvalidOperationException("登录令牌异常。");
compId=selected;
}finally{request.Clear();}
}
/// <summary>
/// Fetches only page 1 of 20 rows. It throws on an empty list or on any row missing updateAt.
/// </summary>
async Task<object[]>List(CancellationToken token){
var request=new{pageNum="1",name="",standardName="",specification="",categoryName="",origin="",unit="",model=1,pageSize=20,isAging=0};var response=await ApiRequest("/home/findPageIsComp",request,true,token);
var data=Object(Required(response,"data"));object[] list=Required(data,"list") as object[];if(list==null||list.Length==0)throw new InvalidOperationException("没有可核对的库存，未继续刷新。");
foreach(object row in list)Required(Object(row),"updateAt");return list;}
/// <summary>
/// Each updateAt must begin with the 10-character today string. A shorter value or an empty row set
/// yields false.
/// </summary>
internal static bool DatesAreToday(object[] rows,string today){
if(rows==null||rows.Length==0)return false;
foreach(object item in rows){string value=Convert.ToString(Required(Object(item),"updateAt"));if(value.Length<10||value.Substring(0,10)!=today)return false;}return true;}
public async Task Refresh(CancellationToken token,Action<string>log){
if(compId==null||accessToken==null)throw new InvalidOperationException("请先登录。");
// Listing first means an empty inventory stops before the update request is sent.
await List(token);log("发送一次“一键更新日期”请求……");
await ApiRequest("/upload/updateAllDate/"+compId,null,true,token);
// The first check runs at once and later ones wait 3 s each, about 9 s in all.
for(int attempt=0;attempt<4;attempt++){
if(attempt>0)await Task.Delay(TimeSpan.FromSeconds(3),token);
object[] current=await List(token);
// Today is recomputed on each attempt, so crossing midnight compares against the new day.
var today=DateTimeOffset.UtcNow.ToOffset(TimeSpan.FromHours(8)).ToString("yyyy-MM-dd",CultureInfo.InvariantCulture);
if(DatesAreToday(current,today)){log("网站返回成功，重新查询的首屏库存日期均为北京时间今天。日期仅显示到天，同日刷新无法证明时间变化。");return;}
}
throw new InvalidOperationException("更新请求已发一次，但首屏日期未全部变为今天，已停止，不重发。");
}
/// <summary>
/// Disposing the client also disposes the handler it was given.
/// </summary>
public void Dispose(){accessToken=null;compId=null;client.Dispose();}}
