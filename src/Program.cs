/*
 * Builds a Windows Forms installer for a Google Apps Script web app, plus a tray helper that
 * alerts an office PC when carts are waiting. The installer signs the user in to Google through a
 * loopback OAuth flow. It then creates a spreadsheet, fills it with shop rows and secrets, creates
 * a script project bound to that sheet and uploads the server code, page and manifest. Next it
 * cuts a version, deploys it, writes .url shortcuts and registers this exe to start in helper mode
 * at sign-in. The token fields and webUrl are shared state: OAuthAsync fills the tokens that every
 * Api call reads, and the OAuth status loop hands webUrl to the waiting browser tab. Program.Main
 * picks installer or helper mode from its arguments.
 */
using Microsoft.Win32;
using System.Diagnostics;
using System.Drawing;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace SchoolCartAutoInstaller;

/// <summary>
/// The form owns the whole install sequence and its shared state. Tokens are filled once by
/// OAuthAsync and read by every Api call, and webUrl is set only after a successful deployment.
/// </summary>
public sealed class InstallerForm : Form
{
    /// <summary>
    /// The client id goes into the authorization URL and into every token request. The secret goes
    /// only into token requests, both for the code exchange and for each refresh.
    /// </summary>
    const string ClientId = "YOUR_GOOGLE_OAUTH_CLIENT_ID";
    const string ClientSecret = "YOUR_GOOGLE_OAUTH_CLIENT_SECRET";
    /// <summary>
    /// Space-separated scope list. It is passed through E when the authorization URL is built, so
    /// each space becomes %20.
    /// </summary>
    const string Scope = "https://www.googleapis.com/auth/drive.file https://www.googleapis.com/auth/script.projects https://www.googleapis.com/auth/script.deployments";

    /// <summary>
    /// A header row plus six shop rows, eight columns each, written to 상태!A1:H7. The column order
    /// must match the fields the script's rows_ reads: shop, status, user, requisition, start,
    /// finish, mode, URL. The last row uses mode 동시사용 with status 동시사용가능, and the script handles it
    /// through separate request rows rather than the single-user status cycle.
    /// </summary>
    static readonly object[][] Rows = new object[][]
    {
        new object[]{"쇼핑몰","상태","사용자","품의명","시작시간","완료시간","관리방식","쇼핑몰URL"},
        new object[]{"G마켓","사용가능","","","","","신호등","https://www.gmarket.co.kr/"},
        new object[]{"옥션","사용가능","","","","","신호등","https://www.auction.co.kr/"},
        new object[]{"예스24","사용가능","","","","","신호등","https://www.yes24.com/"},
        new object[]{"11번가","사용가능","","","","","신호등","https://www.11st.co.kr/"},
        new object[]{"다이소몰","사용가능","","","","","신호등","https://www.daisomall.co.kr/"},
        new object[]{"아이스크림몰","동시사용가능","","","","","동시사용","https://i-screammall.co.kr/"}
    };

    /// <summary>
    /// One client serves the token endpoint and all Sheets and Script API calls.
    /// </summary>
    readonly HttpClient http = new();
    /// <summary>
    /// MaxLength 12 matches the upper bound of the digit check in InstallAsync, so a longer PIN
    /// cannot be typed.
    /// </summary>
    readonly TextBox officeSetupPin = new(){Width=150,UseSystemPasswordChar=false,MaxLength=12};
    readonly TextBox adminSetupPin = new(){Width=150,UseSystemPasswordChar=false,MaxLength=12};
    /// <summary>
    /// MaxLength 30 matches the 4 to 30 character check on the staff access code.
    /// </summary>
    readonly TextBox staffAccessCode = new(){Width=180,UseSystemPasswordChar=false,MaxLength=30};
    readonly Button install = new(){Text="우리 학교 장바구니 신호등 만들기",Width=330,Height=48};
    readonly TextBox log = new(){Multiline=true,ReadOnly=true,ScrollBars=ScrollBars.Vertical,Width=560,Height=210};
    /// <summary>
    /// Copy and open stay disabled until step 6 has set webUrl and enabled them.
    /// </summary>
    readonly Button copy = new(){Text="학교 전용 주소 복사",Width=180,Enabled=false};
    readonly Button open = new(){Text="학교 전용 주소 열기",Width=180,Enabled=false};
    /// <summary>
    /// All four fields start empty. expires is kept in UTC, and EnsureToken compares it against
    /// UtcNow minus two minutes. webUrl stays null until DeployAsync returns a non-blank address.
    /// </summary>
    string? accessToken, refreshToken, webUrl; DateTime expires = DateTime.MinValue;

    /// <summary>
    /// Lays out one top-down column. Every control is created here, but the Controls.Add calls
    /// below decide their on-screen order.
    /// </summary>
    public InstallerForm()
    {
        Text = "학교 장바구니 신호등 - 학교용 설치"; Width=620; Height=450; StartPosition=FormStartPosition.CenterScreen;
        // WrapContents=false keeps every child in a single column, and AutoScroll adds a scrollbar
        // when the 450-pixel-high window is too short.
        var root = new FlowLayoutPanel{Dock=DockStyle.Fill, FlowDirection=FlowDirection.TopDown, Padding=new Padding(20), WrapContents=false, AutoScroll=true};
        var title = new Label{Text="학교 장바구니 신호등 학교용 설치", AutoSize=true, Font=new Font("Malgun Gothic",16,FontStyle.Bold)};
        var guide = new Label{Text="담당자 1명이 최초 설정하면 학교 전용 웹앱과 바로가기를 자동 생성합니다.\n다른 교직원은 생성된 바로가기만 받아 사용하면 됩니다.", AutoSize=true};
        var credit = new Label{Text="기획·제작: 교감 홍길동",AutoSize=true,ForeColor=Color.Gray};
        var pinGuide = new Label{Text="학교 비밀번호 설정 (숫자 4~12자리)", AutoSize=true, Font=new Font("Malgun Gothic",10,FontStyle.Bold)};
        var pinLine = new FlowLayoutPanel{AutoSize=true};
        pinLine.Controls.Add(new Label{Text="행정실",AutoSize=true,Margin=new Padding(0,8,6,0)});
        pinLine.Controls.Add(officeSetupPin);
        pinLine.Controls.Add(new Label{Text="관리자",AutoSize=true,Margin=new Padding(14,8,6,0)});
        pinLine.Controls.Add(adminSetupPin);
        var accessLine = new FlowLayoutPanel{AutoSize=true};
        accessLine.Controls.Add(new Label{Text="교직원 접속코드",AutoSize=true,Margin=new Padding(0,8,6,0)});
        accessLine.Controls.Add(staffAccessCode);
        // MaximumSize with height 0 caps the width at 550 pixels but leaves the height unlimited,
        // so the two notes wrap onto extra lines instead of being cut off.
        var note = new Label{Text="※ 설정한 비밀번호와 접속코드는 분실하지 않도록 별도로 기록해 주세요.\n※ 개인 Google 계정으로 설치한 경우, 인사이동 또는 담당업무 변경 시 관리자 메뉴에서 사용 종료 및 데이터 삭제를 해주세요.",AutoSize=true,MaximumSize=new Size(550,0),ForeColor=Color.DimGray};
        // The handler awaits InstallAsync, which catches its own exceptions, so nothing escapes
        // into the event loop.
        install.Click += async (_,__)=> await InstallAsync();
        copy.Click += (_,__)=> { if(webUrl!=null) Clipboard.SetText(webUrl); Log("주소를 복사했습니다."); };
        open.Click += (_,__)=> { if(webUrl!=null) OpenUrl(webUrl); };
        // Order matters here: title, guide, PIN and access rows, note, install button, log, then
        // the copy/open row and the credit label last.
        root.Controls.Add(title); root.Controls.Add(guide); root.Controls.Add(pinGuide); root.Controls.Add(pinLine); root.Controls.Add(accessLine); root.Controls.Add(note); root.Controls.Add(install); root.Controls.Add(log);
        var row=new FlowLayoutPanel{AutoSize=true}; row.Controls.Add(copy); row.Controls.Add(open); root.Controls.Add(row); root.Controls.Add(credit); Controls.Add(root);
    }

    /// <summary>
    /// Prefixes each entry with local time as HH:mm:ss and ends it with CRLF, which the multiline
    /// TextBox needs to start a new line.
    /// </summary>
    void Log(string s) => log.AppendText($"[{DateTime.Now:HH:mm:ss}] {s}\r\n");

    /// <summary>
    /// Validates the three inputs, then runs the six steps strictly in order, because each step
    /// needs the previous step's id or token. Any exception is logged and then shown through
    /// Explain. The finally block re-enables the button, whether the run succeeded or failed.
    /// </summary>
    async Task InstallAsync()
    {
        // The trimmed values are exactly what is written to the sheet, so surrounding spaces never
        // become part of a PIN or code.
        string op=officeSetupPin.Text.Trim(), ap=adminSetupPin.Text.Trim(), ac=staffAccessCode.Text.Trim();
        // Each PIN must be 4 to 12 digits. For example, "0123" passes, while "123" or "12a4" shows
        // the message and stops the install before anything is contacted.
        if(!Regex.IsMatch(op,@"^\d{4,12}$") || !Regex.IsMatch(ap,@"^\d{4,12}$"))
        { MessageBox.Show("행정실/관리자 비밀번호를 각각 숫자 4~12자리로 설정해 주세요.","학교 장바구니 신호등 설치"); return; }
        // Only the length is checked here, and any characters are allowed. For example, "ab" is
        // rejected, while a 30-character phrase with spaces is accepted.
        if(ac.Length<4 || ac.Length>30)
        { MessageBox.Show("교직원 접속코드는 4~30자로 설정해 주세요.","학교 장바구니 신호등 설치"); return; }
        // Two GUIDs in "N" format give 64 hex characters with no hyphens. The same value is
        // written to cell K5 and handed to the helper, so the script can match the helper's key
        // against the hash it later builds from K5.
        string helperKey = Guid.NewGuid().ToString("N")+Guid.NewGuid().ToString("N");
        // Disabling the button prevents a second click from starting a parallel install while the
        // awaits are pending.
        install.Enabled=false;
        try {
            // OAuth has to finish first, because every later step goes through Api, which needs an
            // access or refresh token.
            Log("1/6 Google 로그인을 시작합니다."); await OAuthAsync();
            // The sheet id from the create call is the target of both value writes in
            // InitSheetAsync.
            Log("2/6 학교 데이터 시트를 만듭니다."); string sheetId=await CreateSheetAsync(); await InitSheetAsync(sheetId,op,ap,ac,helperKey);
            // The new script is bound to the sheet, so the script's getActiveSpreadsheet refers to
            // the sheet just initialised.
            Log("3/6 Apps Script 프로젝트를 만듭니다."); string scriptId=await CreateScriptAsync(sheetId);
            Log("4/6 웹앱 코드를 넣습니다."); await UpdateScriptAsync(scriptId,sheetId);
            // A deployment points at a version number, so the version has to be created after the
            // content upload and before the deployment.
            Log("5/6 버전과 웹앱 배포를 만듭니다."); int version=await CreateVersionAsync(scriptId); webUrl=await DeployAsync(scriptId,version);
            // DeployAsync returns an empty string when no web app address was found, and that case
            // is turned into an error here.
            if(string.IsNullOrWhiteSpace(webUrl)) throw new Exception("배포는 생성됐지만 웹앱 주소를 받지 못했습니다.");
            Log("6/6 자동 설치가 완료되었습니다."); Log("학교 전용 주소: "+webUrl); copy.Enabled=open.Enabled=true;
            // CreateShortcuts throws only when neither target folder could be written. A single
            // failed folder is just logged.
            CreateShortcuts(webUrl); Log("바탕화면과 설치 프로그램 폴더에 바로가기를 만들었습니다.");
            // Closing ends Application.Run and with it the status listener. The 800 ms pause first
            // gives the browser tab, which polls every 500 ms, a chance to read webUrl and
            // redirect.
            Program.InstallHelper(webUrl,helperKey); Log("이 PC를 행정실 알림 PC로 자동 설정했습니다."); Log("승인에 사용한 브라우저 탭을 학교 전용 웹앱으로 전환합니다."); await Task.Delay(800); Close();
        } catch(Exception ex){ Log("실패: "+ex.Message); MessageBox.Show(Explain(ex.Message),"학교 장바구니 신호등 설치"); }
        finally { install.Enabled=true; }
    }

    /// <summary>
    /// Turns raw error text into guidance by substring match and always appends the original text.
    /// Api errors begin with the numeric status, so "403 Forbidden: ..." takes the first branch.
    /// The error code thrown by OAuthAsync after a cancelled consent, access_denied, takes the
    /// second. Anything else is returned unchanged.
    /// </summary>
    string Explain(string m)
    {
        if(m.Contains("403") || m.Contains("PERMISSION_DENIED")) return "Google이 Apps Script API 접근을 허용하지 않았습니다.\n\n1) 이 Google Cloud 프로젝트에서 Apps Script API가 활성화되어 있는지\n2) 로그인한 계정의 Apps Script API 접근 설정이 켜져 있는지 확인해야 합니다.\n\n원문: "+m;
        if(m.Contains("access_denied")) return "Google 권한 승인이 취소되었거나 차단되었습니다.\n\n원문: "+m;
        return m;
    }

    /// <summary>
    /// Loopback authorization-code flow. It opens the consent page in the browser, waits for Google
    /// to redirect back to a local HttpListener, answers the browser tab, checks state, then
    /// exchanges the code for tokens.
    /// </summary>
    async Task OAuthAsync()
    {
        // Binding a TcpListener to port 0 makes the OS choose a free loopback port. The port
        // number is read and the probe is released, so HttpListener can claim that port.
        var probe=new TcpListener(IPAddress.Loopback,0); probe.Start(); int port=((IPEndPoint)probe.LocalEndpoint).Port; probe.Stop();
        // HttpListener prefixes must end with a slash. The token exchange must also send this
        // exact string as redirect_uri, so both uses share the variable.
        string redirect=$"http://127.0.0.1:{port}/";
        var listener=new HttpListener(); listener.Prefixes.Add(redirect); listener.Start();
        // A random value that Google echoes back in the redirect, compared below to tie the
        // callback to this request.
        string state=Guid.NewGuid().ToString("N");
        // access_type=offline asks Google for a refresh token, which EnsureToken needs once the
        // access token nears expiry.
        OpenUrl(GoogleUrl("https://accounts.google.com/o/oauth2/v2/auth?client_id="+E(ClientId)+"&redirect_uri="+E(redirect)+"&response_type=code&scope="+E(Scope)+"&access_type=offline&state="+state));
        // Takes the first request that reaches the listener and reads code, error and state from
        // its decoded query string.
        var ctx=await listener.GetContextAsync(); string? code=ctx.Request.QueryString["code"], err=ctx.Request.QueryString["error"]; string? got=ctx.Request.QueryString["state"];
        // The success page keeps polling /status on the same host and port, so the fetch is
        // same-origin. The Date.now query and no-store keep the browser from reusing an old
        // answer, and a non-empty url replaces the tab with the web app. Doubled braces are
        // escapes in the interpolated string and reach the browser as single braces.
        string page=err==null
            ?$"<!doctype html><html><head><meta charset='utf-8'><title>설치 진행 중</title></head><body style='font-family:Malgun Gothic,sans-serif;padding:30px'><h2>Google 승인이 완료되었습니다.</h2><p id='m'>학교 전용 장바구니 신호등을 만드는 중입니다. 잠시만 기다려 주세요.</p><script>async function go(){{try{{const r=await fetch('http://127.0.0.1:{port}/status?x='+Date.now(),{{cache:'no-store'}});const j=await r.json();if(j.url){{location.replace(j.url);return;}}}}catch(e){{}}setTimeout(go,500);}}go();</script></body></html>"
            :"<html><meta charset=utf-8><body>승인이 취소되었습니다.</body></html>";
        // The page is written before any checks, so the browser tab always gets an answer, even
        // when the install is about to fail.
        var bytes=Encoding.UTF8.GetBytes(page); ctx.Response.ContentType="text/html; charset=utf-8"; ctx.Response.ContentLength64=bytes.Length;
        await ctx.Response.OutputStream.WriteAsync(bytes,0,bytes.Length); ctx.Response.Close();
        // The listener is stopped before throwing. The error value, for example access_denied,
        // becomes the message that Explain matches.
        if(err!=null){ listener.Stop(); throw new Exception(err); }
        // A missing code or a state different from the one sent means the callback cannot be tied
        // to this sign-in.
        if(code==null || got!=state){ listener.Stop(); throw new Exception("OAuth 응답을 확인할 수 없습니다."); }
        // Runs the status endpoint without awaiting it, so the browser keeps its page while the
        // remaining install steps run. The loop catches its own exceptions.
        _ = ServeOAuthStatusAsync(listener);
        // Uses the same redirect string that was registered on the listener and sent in the
        // authorization URL.
        var form=new Dictionary<string,string>{["client_id"]=ClientId,["client_secret"]=ClientSecret,["code"]=code,["grant_type"]="authorization_code",["redirect_uri"]=redirect};
        // The token body is read as text before the status check, so a failure message can include
        // Google's error JSON.
        var r=await http.PostAsync(GoogleUrl("https://oauth2.googleapis.com/token"),new FormUrlEncodedContent(form)); string txt=await r.Content.ReadAsStringAsync();
        if(!r.IsSuccessStatusCode) throw new Exception($"OAuth {(int)r.StatusCode}: {txt}");
        // The refresh token is optional in the reply. A missing expires_in falls back to 3600
        // seconds. For example, expires_in 3599 sets expires to UtcNow plus 3599 seconds, and
        // EnsureToken refreshes two minutes before that.
        var j=JsonNode.Parse(txt)!.AsObject(); accessToken=j["access_token"]!.GetValue<string>(); refreshToken=j["refresh_token"]?.GetValue<string>(); expires=DateTime.UtcNow.AddSeconds(j["expires_in"]?.GetValue<int>() ?? 3600);
    }

    /// <summary>
    /// Answers the browser tab's /status polls until webUrl is known or five minutes have passed,
    /// then stops and closes the listener it received from OAuthAsync.
    /// </summary>
    async Task ServeOAuthStatusAsync(HttpListener listener)
    {
        try
        {
            // The deadline is checked only between requests. GetContextAsync waits for the next
            // request, so the loop ends once the browser stops polling and a late request or the
            // listener shutdown arrives.
            var deadline = DateTime.UtcNow.AddMinutes(5);
            while(listener.IsListening && DateTime.UtcNow < deadline)
            {
                var ctx = await listener.GetContextAsync();
                // Any path other than /status, such as a favicon request, gets an empty 404 and
                // the loop continues.
                if(ctx.Request.Url?.AbsolutePath != "/status")
                {
                    ctx.Response.StatusCode = 404; ctx.Response.Close(); continue;
                }
                // Sends {"url":""} until deployment sets webUrl. The page treats an empty url as
                // "not yet" and polls again in 500 ms.
                string json = JsonSerializer.Serialize(new { url = webUrl ?? "" });
                var bytes = Encoding.UTF8.GetBytes(json);
                ctx.Response.ContentType = "application/json; charset=utf-8";
                // no-store pairs with the page's cache-busting query, so each poll sees the
                // current webUrl.
                ctx.Response.Headers["Cache-Control"] = "no-store";
                ctx.Response.ContentLength64 = bytes.Length;
                await ctx.Response.OutputStream.WriteAsync(bytes,0,bytes.Length);
                ctx.Response.Close();
                // After the first answer carrying a real address, the listener stays open for
                // another 1.5 seconds, then the loop exits and finally stops it.
                if(!string.IsNullOrWhiteSpace(webUrl)) { await Task.Delay(1500); break; }
            }
        }
        catch { }
        finally { try { listener.Stop(); listener.Close(); } catch { } }
    }

    /// <summary>
    /// Returns at once while the access token is more than two minutes from expiry. Otherwise it
    /// trades the refresh token for a new access token. For example, with expires at 10:00:00 UTC,
    /// a call at 09:58:30 triggers a refresh.
    /// </summary>
    async Task EnsureToken()
    {
        if(accessToken!=null && DateTime.UtcNow<expires.AddMinutes(-2)) return;
        // Without a refresh token an expired access token cannot be renewed, so the install fails
        // with this message.
        if(refreshToken==null) throw new Exception("Google 토큰이 없습니다.");
        var form=new Dictionary<string,string>{["client_id"]=ClientId,["client_secret"]=ClientSecret,["refresh_token"]=refreshToken,["grant_type"]="refresh_token"};
        var r=await http.PostAsync(GoogleUrl("https://oauth2.googleapis.com/token"),new FormUrlEncodedContent(form)); var txt=await r.Content.ReadAsStringAsync();
        if(!r.IsSuccessStatusCode) throw new Exception($"토큰 갱신 {(int)r.StatusCode}: {txt}");
        // A refresh reply updates only the access token and its expiry. The stored refresh token
        // is kept.
        var j=JsonNode.Parse(txt)!.AsObject(); accessToken=j["access_token"]!.GetValue<string>(); expires=DateTime.UtcNow.AddSeconds(j["expires_in"]?.GetValue<int>() ?? 3600);
    }

    /// <summary>
    /// Creates the spreadsheet with a single tab named 상태. The later ranges and the script's
    /// SHEET_NAME all refer to that tab name, and the new spreadsheetId is returned for the next
    /// steps.
    /// </summary>
    async Task<string> CreateSheetAsync()
    { var j=await Api(HttpMethod.Post,"https://sheets.googleapis.com/v4/spreadsheets",new JsonObject{["properties"]=new JsonObject{["title"]="학교 장바구니 신호등 데이터"},["sheets"]=new JsonArray{new JsonObject{["properties"]=new JsonObject{["title"]="상태"}}}}); return j["spreadsheetId"]!.GetValue<string>(); }

    /// <summary>
    /// Writes to the 상태 tab twice. First the shop table goes to A1:H7, then the secret table goes
    /// to J1:K5, where the script picks it up on its first run.
    /// </summary>
    async Task InitSheetAsync(string id, string officePin, string adminPin, string accessCode, string helperKey)
    {
        // Converts the Rows jagged array into a JSON array of row arrays, keeping row-major order
        // for majorDimension ROWS.
        var values=new JsonArray(); foreach(var row in Rows){var a=new JsonArray(); foreach(var v in row)a.Add(JsonValue.Create(v)); values.Add(a);}
        // E percent-encodes the Korean tab name and the punctuation in the range for the URL path.
        // The body repeats the range unencoded. USER_ENTERED is fine here, because these cells
        // hold only text and URLs.
        await Api(HttpMethod.Put,$"https://sheets.googleapis.com/v4/spreadsheets/{id}/values/{E("상태!A1:H7")}?valueInputOption=USER_ENTERED",new JsonObject{["range"]="상태!A1:H7",["majorDimension"]="ROWS",["values"]=values});
        // Header row, then label and value rows in a fixed order: office PIN, admin PIN, access
        // code, helper key. The script's pinProps_ reads K2, K3, K4 and K5 in exactly that order,
        // so reordering these rows would swap the secrets.
        var secrets=new JsonArray();
        secrets.Add(new JsonArray{"설정항목","값"});
        secrets.Add(new JsonArray{"행정실비밀번호",officePin});
        secrets.Add(new JsonArray{"관리자비밀번호",adminPin});
        secrets.Add(new JsonArray{"교직원접속코드",accessCode});
        secrets.Add(new JsonArray{"알림도우미키",helperKey});
        // RAW keeps each value as text. Under USER_ENTERED an all-digit PIN such as 0123 would be
        // stored as the number 123, and pinProps_, which reads the displayed value, would lose the
        // leading zero.
        await Api(HttpMethod.Put,$"https://sheets.googleapis.com/v4/spreadsheets/{id}/values/{E("상태!J1:K5")}?valueInputOption=RAW",new JsonObject{["range"]="상태!J1:K5",["majorDimension"]="ROWS",["values"]=secrets});
    }

    /// <summary>
    /// parentId makes the new project container-bound to the spreadsheet, and the returned scriptId
    /// addresses the content, version and deployment calls.
    /// </summary>
    async Task<string> CreateScriptAsync(string sheetId)
    { var j=await Api(HttpMethod.Post,"https://script.googleapis.com/v1/projects",new JsonObject{["title"]="학교 장바구니 신호등",["parentId"]=sheetId}); return j["scriptId"]!.GetValue<string>(); }

    /// <summary>
    /// Server code. doGet serves Index, or for api=stores returns JSON rows after checking the
    /// helper key, and answers a fixed page or [] once TERMINATED is set. authenticateAccess swaps
    /// the access code for a random token stored as an AUTH_ property of its SHA-256. Each public
    /// call checks that token, and each change runs under a 5-second script lock and returns {ok}
    /// or {ok:false,message}. The first pinProps_ call moves K2:K5 into salted hashes, then clears
    /// those cells. Standard shops cycle 사용가능, 담는중, 결제대기 and back to 사용가능, while concurrent shops
    /// append rows to a request tab.
    /// </summary>
    static readonly string ScriptCode=@"const SHEET_NAME='상태';
function isTerminated_(){return PropertiesService.getScriptProperties().getProperty('TERMINATED')==='1';}
function terminatedHtml_(){return '<!doctype html><html><head><meta charset=\""utf-8\""><meta name=\""viewport\"" content=\""width=device-width,initial-scale=1\""><title>학교 장바구니 신호등</title><style>body{font-family:Arial,\""Malgun Gothic\"",sans-serif;background:#f7f7f7;margin:0}.box{max-width:520px;margin:18vh auto;background:#fff;border:1px solid #ddd;border-radius:12px;padding:30px;text-align:center}h2{margin:0 0 12px}p{color:#666;line-height:1.7}</style></head><body><div class=\""box\""><h2>학교 장바구니 신호등</h2><p>이 학교의 장바구니 신호등은 사용이 종료되었습니다.</p></div></body></html>'; }
function doGet(e){ if(isTerminated_()){if(e&&e.parameter&&e.parameter.api==='stores')return ContentService.createTextOutput('[]').setMimeType(ContentService.MimeType.JSON);return HtmlService.createHtmlOutput(terminatedHtml_()).setTitle('학교 장바구니 신호등');} pinProps_(); if(e&&e.parameter&&e.parameter.api==='stores'){const k=String(e.parameter.key||'');if(!verifyHelperKey_(k))return ContentService.createTextOutput(JSON.stringify({error:'unauthorized'})).setMimeType(ContentService.MimeType.JSON);return ContentService.createTextOutput(JSON.stringify(notificationRows_())).setMimeType(ContentService.MimeType.JSON);} return HtmlService.createHtmlOutputFromFile('Index').setTitle('학교 장바구니 신호등'); }
function authKey_(token){return 'AUTH_'+sha256_(String(token||''));}
function sha256_(v){return Utilities.computeDigest(Utilities.DigestAlgorithm.SHA_256,String(v),Utilities.Charset.UTF_8).map(b=>(b+256)%256).map(b=>('0'+b.toString(16)).slice(-2)).join('');}
function requireAuth_(token){if(isTerminated_())throw new Error('SCHOOL_TERMINATED');if(!token||pinProps_().getProperty(authKey_(token))!=='1')throw new Error('AUTH_REQUIRED');}
function authenticateAccess(code){code=String(code||'');if(!verifyPin_('ACCESS',code))return fail_('교직원 접속코드가 맞지 않습니다.');const token=Utilities.getUuid()+Utilities.getUuid();pinProps_().setProperty(authKey_(token),'1');return {ok:true,token:token};}
function verifyHelperKey_(key){const p=pinProps_();const salt=p.getProperty('HELPER_SALT')||'';const hash=p.getProperty('HELPER_HASH')||'';return !!salt&&!!hash&&pinHash_(salt,key)===hash;}
function sh_(){ return SpreadsheetApp.getActiveSpreadsheet().getSheetByName(SHEET_NAME); }
function reqSh_(){const ss=SpreadsheetApp.getActiveSpreadsheet();let s=ss.getSheetByName('동시사용요청');if(!s){s=ss.insertSheet('동시사용요청');s.getRange(1,1,1,7).setValues([['요청ID','쇼핑몰','상태','사용자','품의명','요청시간','완료시간']]);}return s;}
function concurrentRequests_(){const s=reqSh_();const last=s.getLastRow();if(last<2)return [];return s.getRange(2,1,last-1,7).getDisplayValues().map((r,i)=>({row:i+2,id:String(r[0]||''),store:String(r[1]||''),status:String(r[2]||''),user:String(r[3]||''),requisition:String(r[4]||''),startTime:String(r[5]||''),finishTime:String(r[6]||'')})).filter(x=>x.id&&x.status==='결제대기');}
function notificationRows_(){const normal=rows_().filter(x=>x.mode!=='동시사용');const concurrent=concurrentRequests_().map(x=>({store:x.store,status:'결제대기',user:x.user,requisition:x.requisition,startTime:x.startTime,finishTime:x.finishTime,mode:'동시사용',url:'',requestId:x.id}));return normal.concat(concurrent);}
function getState(token){requireAuth_(token);return {stores:rows_(),requests:concurrentRequests_()};}
function rows_(){ const v=sh_().getRange('A2:H100').getDisplayValues(); return v.map((r,i)=>({row:i+2,store:String(r[0]||''),status:String(r[1]||''),user:String(r[2]||''),requisition:String(r[3]||''),startTime:String(r[4]||''),finishTime:String(r[5]||''),mode:String(r[6]||''),url:String(r[7]||'')})).filter(x=>x.store); }
function getStores(token){ requireAuth_(token); return rows_(); }
function addConcurrentRequest(token,store,user,requisition){requireAuth_(token);return locked_(()=>{const x=find_(store);if(!x)return fail_('쇼핑몰을 찾을 수 없습니다.');if(x.mode!=='동시사용')return fail_('동시사용 쇼핑몰이 아닙니다.');user=clean_(user);requisition=clean_(requisition);if(!user||!requisition)return fail_('사용자 이름과 품의명을 입력해 주세요.');const id=Utilities.getUuid();reqSh_().appendRow([id,store,'결제대기',user,requisition,now_(),'']);SpreadsheetApp.flush();return ok_();});}
function completeConcurrentRequest(token,id,pin){requireAuth_(token);return locked_(()=>{if(!verifyPin_('OFFICE',pin))return fail_('행정실 비밀번호가 맞지 않습니다.');const s=reqSh_();const vals=s.getDataRange().getDisplayValues();for(let i=1;i<vals.length;i++){if(String(vals[i][0])===String(id)&&String(vals[i][2])==='결제대기'){s.getRange(i+1,3).setValue('결제완료');s.getRange(i+1,7).setValue(now_());SpreadsheetApp.flush();return ok_();}}return fail_('구매 대기 요청을 찾을 수 없습니다.');});}

function startUse(token,store,user,requisition){requireAuth_(token);return locked_(()=>{const x=find_(store);if(!x)return fail_('쇼핑몰을 찾을 수 없습니다.');if(x.mode==='동시사용')return fail_('동시사용 쇼핑몰입니다.');if(x.status!=='사용가능')return fail_('이미 다른 사용자가 사용 중입니다.');sh_().getRange(x.row,2,1,5).setValues([['담는중',clean_(user),clean_(requisition),now_(),'']]);SpreadsheetApp.flush();return ok_();});}
function finishCart(token,store){requireAuth_(token);return locked_(()=>{const x=find_(store);if(!x)return fail_('쇼핑몰을 찾을 수 없습니다.');if(x.status!=='담는중')return fail_('현재 담는 중 상태가 아닙니다.');sh_().getRange(x.row,2).setValue('결제대기');SpreadsheetApp.flush();return ok_();});}
function cancelUse(token,store){requireAuth_(token);return locked_(()=>{const x=find_(store);if(!x)return fail_('쇼핑몰을 찾을 수 없습니다.');if(x.status!=='담는중')return fail_('취소할 수 있는 상태가 아닙니다.');clearState_(x.row);return ok_();});}
function completePurchase(token,store,pin){requireAuth_(token);return locked_(()=>{if(!verifyPin_('OFFICE',pin))return fail_('행정실 비밀번호가 맞지 않습니다.');const x=find_(store);if(!x)return fail_('쇼핑몰을 찾을 수 없습니다.');if(x.status!=='결제대기')return fail_('구매 대기 상태가 아닙니다.');clearState_(x.row);return ok_();});}
function resetStore(token,store,pin){requireAuth_(token);return locked_(()=>{if(!verifyPin_('ADMIN',pin))return fail_('관리자 비밀번호가 맞지 않습니다.');const x=find_(store);if(!x)return fail_('쇼핑몰을 찾을 수 없습니다.');if(x.mode==='동시사용')return fail_('동시사용 쇼핑몰은 초기화할 필요가 없습니다.');clearState_(x.row);return ok_();});}
function changePins(token,adminPin,newOffice,newAdmin){requireAuth_(token);return locked_(()=>{if(!verifyPin_('ADMIN',adminPin))return fail_('관리자 비밀번호가 맞지 않습니다.');if(!/^\d{4,12}$/.test(String(newOffice))||!/^\d{4,12}$/.test(String(newAdmin)))return fail_('비밀번호는 숫자 4~12자리로 입력해 주세요.');setPin_('OFFICE',newOffice);setPin_('ADMIN',newAdmin);return ok_();});}
function addStore(token,adminPin,name,url,mode){requireAuth_(token);return locked_(()=>{if(!verifyPin_('ADMIN',adminPin))return fail_('관리자 비밀번호가 맞지 않습니다.');name=clean_(name);url=clean_(url);mode=mode==='동시사용'?'동시사용':'신호등';if(!name)return fail_('쇼핑몰 이름을 입력해 주세요.');if(rows_().some(x=>x.store===name))return fail_('같은 이름의 쇼핑몰이 이미 있습니다.');if(!/^https?:\/\//i.test(url))return fail_('주소는 http:// 또는 https://로 시작해야 합니다.');const vals=sh_().getRange('A2:A100').getDisplayValues();let row=vals.findIndex(r=>!String(r[0]||'').trim());if(row<0)return fail_('쇼핑몰을 더 추가할 공간이 없습니다.');row+=2;sh_().getRange(row,1,1,8).setValues([[name,mode==='동시사용'?'동시사용가능':'사용가능','','','','',mode,url]]);SpreadsheetApp.flush();return ok_();});}
function updateStore(token,adminPin,oldName,name,url,mode){requireAuth_(token);return locked_(()=>{if(!verifyPin_('ADMIN',adminPin))return fail_('관리자 비밀번호가 맞지 않습니다.');const x=find_(oldName);if(!x)return fail_('쇼핑몰을 찾을 수 없습니다.');if(x.status==='담는중'||x.status==='결제대기')return fail_('사용 중인 쇼핑몰은 수정할 수 없습니다.');name=clean_(name);url=clean_(url);mode=mode==='동시사용'?'동시사용':'신호등';if(!name)return fail_('쇼핑몰 이름을 입력해 주세요.');if(rows_().some(y=>y.store===name&&y.row!==x.row))return fail_('같은 이름의 쇼핑몰이 이미 있습니다.');if(!/^https?:\/\//i.test(url))return fail_('주소를 확인해 주세요.');sh_().getRange(x.row,1,1,8).setValues([[name,mode==='동시사용'?'동시사용가능':'사용가능','','','','',mode,url]]);SpreadsheetApp.flush();return ok_();});}
function deleteStore(token,adminPin,name){requireAuth_(token);return locked_(()=>{if(!verifyPin_('ADMIN',adminPin))return fail_('관리자 비밀번호가 맞지 않습니다.');const x=find_(name);if(!x)return fail_('쇼핑몰을 찾을 수 없습니다.');if(x.status==='담는중'||x.status==='결제대기')return fail_('사용 중인 쇼핑몰은 삭제할 수 없습니다.');sh_().getRange(x.row,1,1,8).clearContent();SpreadsheetApp.flush();return ok_();});}
function terminateSchool(token,adminPin){requireAuth_(token);return locked_(()=>{if(!verifyPin_('ADMIN',adminPin))return fail_('관리자 비밀번호가 맞지 않습니다.');const ss=SpreadsheetApp.getActiveSpreadsheet();ss.getSheets().forEach(s=>s.clearContents());SpreadsheetApp.flush();const p=PropertiesService.getScriptProperties();p.deleteAllProperties();p.setProperty('TERMINATED','1');return {ok:true,terminated:true};});}
function find_(name){return rows_().find(x=>x.store===name);}
function pinProps_(){const p=PropertiesService.getScriptProperties();if(!p.getProperty('PIN_MIGRATED')){const o=sh_().getRange('K2').getDisplayValue();const a=sh_().getRange('K3').getDisplayValue();const c=sh_().getRange('K4').getDisplayValue();const h=sh_().getRange('K5').getDisplayValue();if(o)setPin_('OFFICE',o);if(a)setPin_('ADMIN',a);if(c)setPin_('ACCESS',c);if(h){const salt=Utilities.getUuid();p.setProperty('HELPER_SALT',salt);p.setProperty('HELPER_HASH',pinHash_(salt,h));}sh_().getRange('K2:K5').clearContent();p.setProperty('PIN_MIGRATED','1');}return p;}
function pinHash_(salt,pin){const b=Utilities.computeDigest(Utilities.DigestAlgorithm.SHA_256,salt+String(pin));return b.map(x=>(x+256)%256).map(x=>x.toString(16).padStart(2,'0')).join('');}
function setPin_(kind,pin){const p=PropertiesService.getScriptProperties();const salt=Utilities.getUuid();p.setProperty(kind+'_SALT',salt);p.setProperty(kind+'_HASH',pinHash_(salt,pin));}
function verifyPin_(kind,pin){const p=pinProps_();const salt=p.getProperty(kind+'_SALT'),hash=p.getProperty(kind+'_HASH');return !!salt&&!!hash&&pinHash_(salt,pin)===hash;}
function clearState_(row){sh_().getRange(row,2,1,5).setValues([['사용가능','','','','']]);SpreadsheetApp.flush();}
function clean_(s){return String(s||'').trim().slice(0,100);}
function now_(){return Utilities.formatDate(new Date(),'Asia/Seoul','yyyy-MM-dd HH:mm');}
function locked_(fn){const l=LockService.getScriptLock();if(!l.tryLock(5000))return fail_('다른 사용자가 처리 중입니다. 잠시 후 다시 시도해 주세요.');try{return fn();}finally{l.releaseLock();}}
function ok_(){return {ok:true};} function fail_(m){return {ok:false,message:m};}
";

    /// <summary>
    /// Web page. A per-path localStorage key holds the access token, and an AUTH_REQUIRED failure
    /// clears it and reopens the access modal. load calls getState now and every 15 seconds. call
    /// prepends the token, then reloads. optimistic edits local state and bumps stateVersion, so
    /// older replies are dropped: a load started at version 3 returns after a click has moved to
    /// version 4 and is ignored, so the card does not flip back. esc escapes the characters &amp;
    /// &lt; &gt; " before text is put into HTML.
    /// </summary>
    static readonly string IndexHtml=@"<!doctype html><html lang=""ko""><head><meta charset=""utf-8""><meta name=""viewport"" content=""width=device-width,initial-scale=1""><style>
body{font-family:Arial,""Malgun Gothic"",sans-serif;margin:0;background:#f5f6f8;color:#222}.wrap{max-width:1050px;margin:0 auto;padding:24px 16px 30px}.topbar{display:flex;justify-content:space-between;align-items:center;gap:10px;margin-bottom:14px}h1{font-size:26px;margin:0}.topbuttons{display:flex;gap:8px}.guide{background:#fff;border:1px solid #e5e7eb;border-radius:14px;padding:14px 16px;margin-bottom:18px;font-size:14px}.guide-title{font-weight:700;margin-bottom:8px}.guide-grid{display:grid;grid-template-columns:repeat(2,minmax(0,1fr));gap:6px 18px;line-height:1.55}.guide-note{margin-top:8px;color:#555;line-height:1.5}.grid{display:grid;grid-template-columns:repeat(3,minmax(0,1fr));gap:14px}.card{background:#fff;border-radius:16px;padding:16px 18px;box-shadow:0 3px 12px rgba(0,0,0,.07);border:1px solid #e8e8e8;display:flex;flex-direction:column;min-height:235px}.top{display:flex;justify-content:space-between;align-items:center;gap:10px}.name{font-size:21px;font-weight:700}.badge{padding:7px 10px;border-radius:999px;font-size:13px;font-weight:700;white-space:nowrap}.g{background:#e7f6ea;color:#167a2c}.r{background:#fdecec;color:#b42318}.y{background:#fff5d8;color:#8a5a00}.x{background:#eceff3;color:#555}.info{margin-top:10px;min-height:62px;line-height:1.5;font-size:14px}.actions{margin-top:auto}.muted{color:#777}.statusline{min-height:22px;margin:4px 0 10px;font-size:13px;color:#666}button,a.btn{width:100%;box-sizing:border-box;border:0;border-radius:10px;padding:10px 14px;font-size:15px;cursor:pointer;margin-top:7px;text-align:center;text-decoration:none;display:block}.primary{background:#222;color:#fff}.secondary{background:#eceff3;color:#222}.danger{background:#fff0f0;color:#b42318}.shop{background:#eef4ff;color:#2457a7}.small{width:auto;padding:9px 12px;margin:0}.credit{text-align:right;color:#9ca3af;font-size:12px;margin-top:22px}.modal{display:none;position:fixed;inset:0;background:rgba(0,0,0,.45);align-items:center;justify-content:center;padding:18px;z-index:20}.modal.on{display:flex}.box{width:100%;max-width:450px;max-height:88vh;overflow:auto;background:#fff;border-radius:16px;padding:20px}.box h2{margin-top:0}input,select{width:100%;box-sizing:border-box;padding:12px;margin:7px 0 12px;border:1px solid #ccc;border-radius:9px;font-size:15px}.row{display:flex;gap:8px}.row>*{flex:1}.concurrentList{margin-top:7px}.concurrentRow{display:flex;align-items:center;gap:10px;padding:7px 0;border-top:1px solid #eee}.concurrentRow:first-child{border-top:0}.concurrentText{flex:1;min-width:0}.concurrentDone{width:auto;min-width:122px;margin:0;padding:9px 12px;white-space:nowrap}.storeRow{border-top:1px solid #eee;padding:10px 0}.storeRow:first-child{border-top:0}@media(max-width:900px){.grid{grid-template-columns:repeat(2,minmax(0,1fr))}}@media(max-width:850px){.guide-grid{grid-template-columns:1fr}}@media(max-width:650px){.grid{grid-template-columns:1fr}.wrap{padding:16px 10px}.topbar{align-items:flex-start}.topbuttons{flex-wrap:wrap;justify-content:flex-end}.card{min-height:0}}
</style></head><body><div id=""app"" class=""wrap"" style=""display:none""><div class=""topbar""><h1>학교 장바구니 신호등</h1><div class=""topbuttons""><button class=""secondary small"" onclick=""openAdmin()"">관리자</button><button class=""secondary small"" onclick=""load(true)"">새로고침</button></div></div><div class=""guide""><div class=""guide-title"">사용 방법</div><div class=""guide-grid""><div>① 품의 결재 완료 후 [사용 시작]을 누릅니다.</div><div>② 사용자 이름과 품의명을 입력합니다.</div><div>③ [쇼핑몰 열기]로 물품을 장바구니에 담습니다.</div><div>④ 모두 담았으면 [담기 완료]를 누릅니다. 행정실에 자동 전달됩니다.</div><div>⑤ 행정실 담당자가 구매 후 [구매 완료하기]를 누르면 다시 사용 가능합니다.</div></div><div class=""guide-note"">※ 다른 사람이 사용 중이면 구매가 완료될 때까지 기다립니다.　※ 아이스크림몰은 동시에 이용할 수 있으며, 물품을 담은 뒤 [구매 요청]으로 행정실에 전달합니다.</div></div><div id=""status"" class=""statusline""></div><div id=""grid"" class=""grid""></div><div class=""credit""><div style=""margin-bottom:5px;color:#6b7280"">학교별 물품구매 방식에 맞게 구성원 간 협의 후 활용해 주세요.</div><div style=""margin-bottom:5px;color:#6b7280"">다른 학교에서 사용하려면 학교별로 별도 설치가 필요합니다.</div><div><a href=""https://schoolcart.example"" target=""_blank"" rel=""noopener noreferrer"" style=""color:#6b7280;text-decoration:underline"">프로그램 사용법 및 설치파일 →</a></div></div></div>
<div id=""authM"" class=""modal""><div class=""box""><h2>교직원 접속 인증</h2><div class=""muted"">우리 학교에서 설정한 교직원 접속코드를 입력해 주세요.<br>이 브라우저에서는 최초 1회만 입력하면 됩니다.</div><label>교직원 접속코드</label><input id=""accessCode"" type=""password"" autocomplete=""off""><button class=""primary"" onclick=""submitAccess()"">접속하기</button><div id=""authError"" style=""color:#b42318;margin-top:10px""></div></div></div>
<div id=""startM"" class=""modal""><div class=""box""><h2 id=""startTitle"">사용 시작</h2><label>사용자 이름</label><input id=""user"" placeholder=""예: 홍0동""><label>품의명</label><input id=""req"" placeholder=""예: 과학실 실험재료 구입""><div class=""row""><button class=""secondary"" onclick=""closeM('startM')"">취소</button><button class=""primary"" onclick=""submitStart()"">확인</button></div></div></div>
<div id=""pinM"" class=""modal""><div class=""box""><h2>행정실 확인</h2><div class=""muted"">구매 완료 처리는 행정실 담당자만 할 수 있습니다.</div><label>행정실 비밀번호</label><input id=""officePin"" type=""password"" inputmode=""numeric""><div class=""row""><button class=""secondary"" onclick=""closeM('pinM')"">취소</button><button class=""primary"" onclick=""submitComplete()"">확인</button></div></div></div>
<div id=""adminM"" class=""modal""><div class=""box""><h2>관리자 메뉴</h2><label>관리자 비밀번호</label><input id=""adminPin"" type=""password"" inputmode=""numeric""><label>초기화할 쇼핑몰</label><select id=""resetStore""></select><div class=""row""><button class=""danger"" onclick=""doReset()"">선택 쇼핑몰 초기화</button></div><button class=""secondary"" onclick=""openPins()"">학교 비밀번호 설정</button><button class=""secondary"" onclick=""openStores()"">쇼핑몰 관리</button><div style=""border-top:1px solid #e5e7eb;margin:20px 0 14px;padding-top:14px""><button class=""danger"" onclick=""openTerminate()"">사용 종료 및 데이터 삭제</button></div><button class=""secondary"" onclick=""closeM('adminM')"">닫기</button></div></div>
<div id=""terminateM"" class=""modal""><div class=""box""><h2>사용 종료 및 데이터 삭제</h2><div class=""muted"" style=""line-height:1.6;margin-bottom:12px"">개인 Google 계정으로 설치한 경우, 인사이동 또는 담당업무 변경 시 학교 관련 데이터가 개인 계정에 남지 않도록 삭제를 권장합니다.<br><br>후임자가 계속 사용하려면 <a href=""https://schoolcart.example"" target=""_blank"" rel=""noopener noreferrer"">학교 장바구니 신호등 홈페이지</a>에서 설치파일을 내려받아 새로 설치하면 됩니다.<br><br>저장된 학교 데이터와 설정이 삭제되며, 현재 접속 주소에서는 더 이상 장바구니 신호등을 사용할 수 없습니다.<br><br>계속하려면 관리자 비밀번호를 다시 입력해 주세요.</div><label>관리자 비밀번호</label><input id=""terminatePin"" type=""password"" inputmode=""numeric""><div class=""row""><button class=""secondary"" onclick=""closeM('terminateM')"">돌아가기</button><button class=""danger"" onclick=""confirmTerminate()"">사용 종료 및 데이터 삭제</button></div></div></div>
<div id=""pinsM"" class=""modal""><div class=""box""><h2>학교 비밀번호 설정</h2><label>새 행정실 비밀번호</label><input id=""newOffice"" type=""password"" inputmode=""numeric"" placeholder=""숫자 4~12자리""><label>새 관리자 비밀번호</label><input id=""newAdmin"" type=""password"" inputmode=""numeric"" placeholder=""숫자 4~12자리""><div class=""row""><button class=""secondary"" onclick=""closeM('pinsM')"">취소</button><button class=""primary"" onclick=""savePins()"">저장</button></div></div></div>
<div id=""storesM"" class=""modal""><div class=""box""><h2>쇼핑몰 관리</h2><div id=""storeList""></div><h3>쇼핑몰 추가</h3><input id=""addName"" placeholder=""쇼핑몰 이름""><input id=""addUrl"" placeholder=""https://""><select id=""addMode""><option value=""신호등"">신호등</option><option value=""동시사용"">동시사용</option></select><button class=""primary"" onclick=""addStore()"">추가</button><button class=""secondary"" onclick=""closeM('storesM')"">닫기</button></div></div>
<div id=""confirmM"" class=""modal""><div class=""box""><h2 id=""confirmTitle"">확인</h2><div id=""confirmText"" style=""white-space:pre-line;line-height:1.6;margin:8px 0 16px""></div><div class=""row""><button id=""confirmNo"" class=""secondary"" onclick=""closeM('confirmM');confirmAction=null"">취소</button><button id=""confirmYes"" class=""primary"" onclick=""confirmYes()"">확인</button></div></div></div>
<div id=""msgM"" class=""modal""><div class=""box""><h2 id=""msgTitle"">안내</h2><div id=""msgText"" style=""white-space:pre-line;line-height:1.6;margin:8px 0 16px""></div><button class=""primary"" onclick=""closeM('msgM')"">확인</button></div></div>
<div id=""editM"" class=""modal""><div class=""box""><h2>쇼핑몰 수정</h2><label>쇼핑몰 이름</label><input id=""editName""><label>쇼핑몰 주소</label><input id=""editUrl""><label>사용 방식</label><select id=""editMode""><option value=""신호등"">신호등</option><option value=""동시사용"">동시사용</option></select><div class=""row""><button class=""secondary"" onclick=""closeM('editM')"">취소</button><button class=""primary"" onclick=""saveStoreEdit()"">저장</button></div></div></div>
<script>
let stores=[],requests=[],selected='',selectedRequest='',busy=false,stateVersion=0,confirmAction=null,editIndex=-1;const $=id=>document.getElementById(id);const AUTH_KEY='schoolCartAuth:'+location.pathname;let authToken=localStorage.getItem(AUTH_KEY)||'';
function esc(s){return String(s??'').replace(/[&<>\""]/g,c=>({'&':'&amp;','<':'&lt;','>':'&gt;','\""':'&quot;'}[c]))}
function status(s){$('status').textContent=s||''}function openM(id){$(id).classList.add('on')}function closeM(id){$(id).classList.remove('on')}
function message(t,m){$('msgTitle').textContent=t||'안내';$('msgText').textContent=m||'';openM('msgM')}
function ask(t,m,fn,noLabel='취소',yesLabel='확인'){$('confirmTitle').textContent=t;$('confirmText').textContent=m;$('confirmNo').textContent=noLabel;$('confirmYes').textContent=yesLabel;confirmAction=fn;openM('confirmM')}
function confirmYes(){const f=confirmAction;confirmAction=null;closeM('confirmM');if(f)f()}
function showAuth(msg){$('app').style.display='none';$('authM').classList.add('on');$('authError').textContent=msg||'';setTimeout(()=>$('accessCode').focus(),50)}
function authFail(e){const m=(e&&e.message)?e.message:String(e||'');if(m.includes('AUTH_REQUIRED')){authToken='';localStorage.removeItem(AUTH_KEY);showAuth('접속 인증이 필요합니다.');return}fail(e)}
function submitAccess(){const c=$('accessCode').value.trim();if(!c){$('authError').textContent='교직원 접속코드를 입력해 주세요.';return}$('authError').textContent='확인 중...';google.script.run.withSuccessHandler(v=>{if(!v||!v.ok){$('authError').textContent=(v&&v.message)||'접속코드가 맞지 않습니다.';return}authToken=v.token;localStorage.setItem(AUTH_KEY,authToken);$('authM').classList.remove('on');$('app').style.display='block';load(true)}).withFailureHandler(e=>{$('authError').textContent=(e&&e.message)?e.message:'인증 중 오류가 발생했습니다.'}).authenticateAccess(c)}
function load(show){if(busy)return;if(!authToken){showAuth('');return}const requestedVersion=stateVersion;if(show)status('새로고침 중...');google.script.run.withSuccessHandler(a=>{if(requestedVersion!==stateVersion)return;$('authM').classList.remove('on');$('app').style.display='block';stores=(a&&a.stores)||[];requests=(a&&a.requests)||[];render();status('')}).withFailureHandler(authFail).getState(authToken)}
function render(){const g=$('grid');g.innerHTML='';stores.forEach(x=>{let b='g',t='🟢 사용 가능',acts='',info='';if(x.mode==='동시사용'){const q=requests.filter(r=>r.store===x.store);b='x';t='⚪ 동시 사용 가능';info=q.length?`<b>구매 대기 ${q.length}건</b><div class=""concurrentList"">${q.map(r=>`<div class=""concurrentRow""><div class=""concurrentText"">${esc(r.user)} · ${esc(r.requisition)}</div><button class=""secondary concurrentDone"" onclick=""completeConcurrent('${esc(r.id)}')"">구매 완료하기</button></div>`).join('')}</div>`:'현재 구매 대기 요청이 없습니다.';acts=`<a class=""btn shop"" target=""_blank"" href=""${esc(x.url)}"">${esc(x.store)} 바로가기</a><button class=""primary"" onclick=""requestConcurrent(${esc(JSON.stringify(x.store))})"">구매 요청</button>`}else if(x.status==='사용가능'){info='현재 사용 가능합니다.';acts=`<button class=""primary"" onclick=""start(${esc(JSON.stringify(x.store))})"">사용 시작</button><a class=""btn shop"" target=""_blank"" href=""${esc(x.url)}"">쇼핑몰 열기</a>`}else if(x.status==='담는중'){b='r';t='🔴 담는 중';info=`사용자: ${esc(x.user)}<br>품의명: ${esc(x.requisition)}<br>시작: ${esc(x.startTime)}`;acts=`<a class=""btn shop"" target=""_blank"" href=""${esc(x.url)}"">쇼핑몰 열기</a><button class=""primary"" onclick=""finish(${esc(JSON.stringify(x.store))})"">담기 완료</button><button class=""danger"" onclick=""cancelU(${esc(JSON.stringify(x.store))})"">사용 취소</button>`}else{b='y';t='🟡 구매 대기';info=`사용자: ${esc(x.user)}<br>품의명: ${esc(x.requisition)}<br>시작: ${esc(x.startTime)}`;acts=`<a class=""btn shop"" target=""_blank"" href=""${esc(x.url)}"">쇼핑몰 열기</a><button class=""primary"" onclick=""completeP(${esc(JSON.stringify(x.store))})"">구매 완료하기</button>`}g.insertAdjacentHTML('beforeend',`<div class=""card""><div class=""top""><div class=""name"">${esc(x.store)}</div><span class=""badge ${b}"">${t}</span></div><div class=""info"">${info}</div><div class=""actions"">${acts}</div></div>`)})}
function call(method,args,onOk){busy=true;status('저장 중...');let r=google.script.run.withSuccessHandler(v=>{busy=false;if(!v||!v.ok){message('처리하지 못했습니다',v&&v.message?v.message:'잠시 후 다시 시도해 주세요.');stateVersion++;load();return}status('');if(onOk)onOk();stateVersion++;load()}).withFailureHandler(e=>{busy=false;authFail(e);stateVersion++;load()});r[method](authToken,...args)}
function fail(e){status('오류가 발생했습니다.');message('오류',(e&&e.message)?e.message:String(e||'오류'))}
function optimistic(name,patch){stateVersion++;const x=stores.find(z=>z.store===name);if(x){Object.assign(x,patch);render()}}
let startMode='normal';function start(s){startMode='normal';selected=s;$('startTitle').textContent=s+' 사용 시작';$('user').value='';$('req').value='';openM('startM');setTimeout(()=>$('user').focus(),50)}
function requestConcurrent(s){startMode='concurrent';selected=s;$('startTitle').textContent=s+' 구매 요청';$('user').value='';$('req').value='';openM('startM');setTimeout(()=>$('user').focus(),50)}
function submitStart(){const u=$('user').value.trim(),q=$('req').value.trim();if(!u||!q){message('입력 확인','사용자 이름과 품의명을 입력해 주세요.');return}closeM('startM');if(startMode==='concurrent'){call('addConcurrentRequest',[selected,u,q],()=>message('구매 요청 완료','행정실에 구매 요청이 전달되었습니다.'));return}optimistic(selected,{status:'담는중',user:u,requisition:q,startTime:'방금'});call('startUse',[selected,u,q])}
function finish(s){ask('담기 완료','장바구니에 모두 담았습니까?\n담기 완료하면 행정실에 자동으로 전달됩니다.',()=>{optimistic(s,{status:'결제대기'});call('finishCart',[s])})}
function cancelU(s){ask('사용 취소','사용을 취소할까요?\n본인이 쇼핑몰 장바구니에 임시로 담아둔 물품이 있다면 남겨두지 마세요.',()=>{optimistic(s,{status:'사용가능',user:'',requisition:'',startTime:''});call('cancelUse',[s])},'돌아가기','사용 취소')}
function completeP(s){selectedRequest='';selected=s;$('officePin').value='';openM('pinM');setTimeout(()=>$('officePin').focus(),50)}
function completeConcurrent(id){selectedRequest=id;selected='';$('officePin').value='';openM('pinM');setTimeout(()=>$('officePin').focus(),50)}
function submitComplete(){const p=$('officePin').value;if(!p){message('입력 확인','행정실 비밀번호를 입력해 주세요.');return}closeM('pinM');if(selectedRequest){const id=selectedRequest;selectedRequest='';call('completeConcurrentRequest',[id,p]);return}call('completePurchase',[selected,p])}
function openAdmin(){$('adminPin').value='';$('resetStore').innerHTML=stores.filter(x=>x.mode!=='동시사용').map(x=>`<option>${esc(x.store)}</option>`).join('');openM('adminM')}
function openTerminate(){if(!$('adminPin').value){message('입력 확인','관리자 비밀번호를 먼저 입력해 주세요.');return}$('terminatePin').value='';openM('terminateM');setTimeout(()=>$('terminatePin').focus(),50)}
function confirmTerminate(){const p=$('terminatePin').value;if(!p){message('입력 확인','관리자 비밀번호를 다시 입력해 주세요.');return}ask('정말 사용을 종료할까요?','저장된 학교 데이터와 설정이 삭제되며, 현재 접속 주소에서는 더 이상 장바구니 신호등을 사용할 수 없습니다.\n\n후임자가 계속 사용하려면 학교 장바구니 신호등 홈페이지에서 설치파일을 내려받아 새로 설치해야 합니다.',()=>doTerminate(p),'돌아가기','사용 종료 및 데이터 삭제')}
function doTerminate(p){busy=true;status('사용 종료 처리 중...');google.script.run.withSuccessHandler(v=>{busy=false;if(!v||!v.ok){message('처리하지 못했습니다',v&&v.message?v.message:'잠시 후 다시 시도해 주세요.');return}localStorage.removeItem(AUTH_KEY);location.reload()}).withFailureHandler(e=>{busy=false;fail(e)}).terminateSchool(authToken,p)}
function doReset(){const p=$('adminPin').value,s=$('resetStore').value;if(!p){message('입력 확인','관리자 비밀번호를 입력해 주세요.');return}ask('상태 초기화',s+' 상태를 초기화할까요?',()=>call('resetStore',[s,p]))}
function openPins(){if(!$('adminPin').value){message('입력 확인','관리자 비밀번호를 먼저 입력해 주세요.');return}$('newOffice').value='';$('newAdmin').value='';openM('pinsM')}
function savePins(){const p=$('adminPin').value,o=$('newOffice').value,a=$('newAdmin').value;call('changePins',[p,o,a],()=>{closeM('pinsM');closeM('adminM');message('변경 완료','학교 비밀번호를 변경했습니다.')})}
function openStores(){if(!$('adminPin').value){message('입력 확인','관리자 비밀번호를 먼저 입력해 주세요.');return}drawStoreList();openM('storesM')}
function drawStoreList(){$('storeList').innerHTML=stores.map((x,i)=>`<div class=""storeRow""><b>${esc(x.store)}</b> <span class=""muted"">(${esc(x.mode)})</span><div class=""row""><button class=""secondary"" onclick=""editStore(${i})"">수정</button><button class=""danger"" onclick=""delStore(${i})"">삭제</button></div></div>`).join('')}
function addStore(){call('addStore',[$('adminPin').value,$('addName').value,$('addUrl').value,$('addMode').value],()=>{closeM('storesM')})}
function editStore(i){const x=stores[i];if(x.status==='담는중'||x.status==='결제대기'){message('수정할 수 없습니다','사용 중인 쇼핑몰은 수정할 수 없습니다.');return}editIndex=i;$('editName').value=x.store;$('editUrl').value=x.url;$('editMode').value=x.mode;openM('editM')}
function saveStoreEdit(){const x=stores[editIndex];if(!x)return;const n=$('editName').value.trim(),u=$('editUrl').value.trim(),m=$('editMode').value;closeM('editM');call('updateStore',[$('adminPin').value,x.store,n,u,m],()=>closeM('storesM'))}
function delStore(i){const x=stores[i];ask('쇼핑몰 삭제',x.store+'을(를) 삭제할까요?',()=>call('deleteStore',[$('adminPin').value,x.store],()=>closeM('storesM')))}
load();setInterval(()=>load(false),15000);document.addEventListener('keydown',e=>{if(e.key==='Escape')document.querySelectorAll('.modal.on').forEach(x=>x.classList.remove('on'))});
</script>
</body></html>";

    /// <summary>
    /// Runs on V8 in the Asia/Seoul time zone and asks only for the current-spreadsheet scope. The
    /// web app accepts anonymous visitors and runs as the deploying account, so the access code,
    /// token and PIN checks inside the script are what gate each call.
    /// </summary>
    static readonly string Manifest="{\n  \"timeZone\": \"Asia/Seoul\",\n  \"dependencies\": {},\n  \"exceptionLogging\": \"STACKDRIVER\",\n  \"runtimeVersion\": \"V8\",\n  \"oauthScopes\": [\"https://www.googleapis.com/auth/spreadsheets.currentonly\"],\n  \"webapp\": {\"access\": \"ANYONE_ANONYMOUS\", \"executeAs\": \"USER_DEPLOYING\"}\n}";

    /// <summary>
    /// Replaces the whole content of the script project in one PUT, so the project ends up with
    /// exactly the three files listed.
    /// </summary>
    async Task UpdateScriptAsync(string id, string sheetId)
    {
        // The names are referenced elsewhere: "Index" is loaded by doGet through
        // createHtmlOutputFromFile, and "appsscript" is the manifestFileName in the deployment
        // request.
        var files=new JsonArray{
            new JsonObject{["name"]="Code",["type"]="SERVER_JS",["source"]=ScriptCode},
            new JsonObject{["name"]="Index",["type"]="HTML",["source"]=IndexHtml},
            new JsonObject{["name"]="appsscript",["type"]="JSON",["source"]=Manifest}};
        await Api(HttpMethod.Put,"https://script.googleapis.com/v1/projects/"+id+"/content",new JsonObject{["files"]=files});
    }

    /// <summary>
    /// Snapshots the uploaded content as a numbered version and returns that number, which the
    /// deployment needs.
    /// </summary>
    async Task<int> CreateVersionAsync(string id)
    {
        var j=await Api(HttpMethod.Post,"https://script.googleapis.com/v1/projects/"+id+"/versions",new JsonObject{["description"]="학교용 설치 1.2.14 홈페이지안내링크"});
        return j["versionNumber"]!.GetValue<int>();
    }

    /// <summary>
    /// Deploys the given version and returns the web app address, or "" when none can be found,
    /// which InstallAsync turns into an error.
    /// </summary>
    async Task<string> DeployAsync(string id, int ver)
    {
        var body=new JsonObject{["versionNumber"]=ver,["manifestFileName"]="appsscript",["description"]="학교 장바구니 신호등 웹앱"};
        var j=await Api(HttpMethod.Post,"https://script.googleapis.com/v1/projects/"+id+"/deployments",body);
        // The create response is searched first. If it already holds the address, no second
        // request is made.
        string? url=FindUrl(j); if(url!=null) return url;
        string? deploymentId=j["deploymentId"]?.GetValue<string>();
        // Fallback: when the create reply has no address but names a deploymentId, the deployment
        // is fetched and searched again.
        if(deploymentId!=null) { var again=await Api(HttpMethod.Get,"https://script.googleapis.com/v1/projects/"+id+"/deployments/"+deploymentId,null); url=FindUrl(again); }
        return url ?? "";
    }

    /// <summary>
    /// Depth-first search through objects and arrays for the first "url" string that contains the
    /// Apps Script host. For example, a url nested under an array of entry points is reached by
    /// recursing through the object, the array, the entry object and its web app object.
    /// </summary>
    static string? FindUrl(JsonNode? n)
    {
        // A "url" key whose value fails the host test does not end the search. Its value is still
        // recursed into, and the scan moves on to the remaining keys.
        if(n is JsonObject o) { foreach(var kv in o){ if(kv.Key=="url" && kv.Value is JsonValue v){ string s=v.GetValue<string>(); if(s.Contains("script.google.com")) return s; } string? x=FindUrl(kv.Value); if(x!=null)return x; } }
        else if(n is JsonArray a) { foreach(var x in a){ string? r=FindUrl(x); if(r!=null)return r; } }
        return null;
    }

    /// <summary>
    /// Shared helper for all Sheets and Script API calls. It refreshes the token if needed, sends
    /// JSON with a bearer header, and throws on any non-success status. It returns the reply parsed
    /// as a JSON object.
    /// </summary>
    async Task<JsonObject> Api(HttpMethod method,string url,JsonNode? body)
    {
        // Called before every request, so a long install that outlives the first access token
        // refreshes transparently.
        await EnsureToken();
        // Passing the URL through GoogleUrl lets the GOOGLE_BASE_URL setting reroute every API
        // call, not only the token endpoints.
        using var req=new HttpRequestMessage(method,GoogleUrl(url)); req.Headers.Authorization=new AuthenticationHeaderValue("Bearer",accessToken);
        // A null body, as in the deployment GET, sends no content.
        if(body!=null) req.Content=new StringContent(body.ToJsonString(),Encoding.UTF8,"application/json");
        var r=await http.SendAsync(req); string txt=await r.Content.ReadAsStringAsync();
        // The message starts with the numeric status, for example "403 Forbidden: {...}", which is
        // the format Explain looks for.
        if(!r.IsSuccessStatusCode) throw new Exception($"{(int)r.StatusCode} {r.ReasonPhrase}: {txt}");
        // An empty reply body becomes an empty object, so callers indexing it get null rather than
        // a parse error.
        return string.IsNullOrWhiteSpace(txt)?new JsonObject():JsonNode.Parse(txt)!.AsObject();
    }

    /// <summary>
    /// Writes an Internet Shortcut file to the desktop and to the program's own folder. A folder
    /// that fails is logged and skipped, and the method throws only when no file was written.
    /// </summary>
    void CreateShortcuts(string url)
    {
        // Internet Shortcut INI format: a [InternetShortcut] section with one URL= line, which
        // Windows opens in the default browser.
        string shortcut = "[InternetShortcut]\r\nURL=" + url + "\r\n";
        var made = new List<string>();
        // The desktop path comes first. If it and the base directory are the same folder, the file
        // is simply written twice.
        foreach(var folder in new[] { Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), AppContext.BaseDirectory })
        {
            try
            {
                // GetFolderPath returns an empty string when the folder does not exist, so that
                // entry is skipped rather than combined into a relative path.
                if(string.IsNullOrWhiteSpace(folder)) continue;
                string path = Path.Combine(folder, "우리학교 장바구니 신호등.url");
                // The file is written as UTF-8 without a byte-order mark, and File.WriteAllText
                // overwrites an existing shortcut of the same name on reinstall.
                File.WriteAllText(path, shortcut, new UTF8Encoding(false));
                made.Add(path);
            }
            catch(Exception ex) { Log("바로가기 생성 건너뜀: " + ex.Message); }
        }
        // Only a total failure aborts the install, since the web app itself is already deployed at
        // this point.
        if(made.Count == 0) throw new Exception("학교 전용 바로가기 파일을 만들지 못했습니다.");
    }

    /// <summary>
    /// Percent-encodes one value with EscapeDataString. It is used for OAuth query values, the
    /// sheet range in a path, and the helper key in the alert query.
    /// </summary>
    internal static string E(string s) => Uri.EscapeDataString(s);
    /// <summary>
    /// With GOOGLE_BASE_URL set (for example the stand-in in stubs/google), https://HOST/PATH
    /// becomes GOOGLE_BASE_URL/HOST/PATH. Unset, the Google address is used as it is.
    /// </summary>
    static string GoogleUrl(string u) => Environment.GetEnvironmentVariable("GOOGLE_BASE_URL") is {Length:>0} b ? b.TrimEnd('/')+"/"+u.Substring("https://".Length) : u;
    /// <summary>
    /// UseShellExecute=true is required on .NET Core for a URL to open in the default browser.
    /// Mono on Unix cannot shell-execute a URL, so there the URL goes to xdg-open as one argument.
    /// </summary>
    internal static void OpenUrl(string u) => Process.Start(Environment.OSVersion.Platform==PlatformID.Unix ? new ProcessStartInfo("xdg-open","\""+u+"\""){UseShellExecute=false} : new ProcessStartInfo(u){UseShellExecute=true});
}

/// <summary>
/// Entry point that runs either the installer form or the tray alert helper in the same executable.
/// </summary>
public static class Program
{
    /// <summary>
    /// Windows Forms, including Clipboard.SetText in the copy button, requires a single-threaded
    /// apartment thread.
    /// </summary>
    [STAThread]
    static void Main(string[] args)
    {
        Application.EnableVisualStyles(); Application.SetCompatibleTextRenderingDefault(false);
        // Helper mode needs exactly three arguments starting with /helper. Any other argument
        // list, including none, opens the installer. Command-line parsing removes the quotes
        // around the URL, so args[1] holds the bare address.
        if(args.Length==3 && args[0]=="/helper") { var helper=new AlertHelper(args[1],args[2]); helper.Start(); Application.Run(helper); }
        else Application.Run(new InstallerForm());
    }

    /// <summary>
    /// This makes the PC that installed the web app the office alert PC. The current user's Run key
    /// starts this exe as the helper at every sign-in, and the helper is also started now as its own
    /// process.
    /// </summary>
    public static void InstallHelper(string webUrl, string helperKey)
    {
        // The URL is quoted so any characters in it stay one argument. The key is 64 hex
        // characters and needs no quotes.
        string exe=typeof(Program).Assembly.Location, args=$"/helper \"{webUrl}\" {helperKey}";
        // The Run value has a fixed name, so installing again overwrites the earlier entry instead
        // of adding a second helper at sign-in.
        using(var run=Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run")) run.SetValue("SchoolCartAlertHelper",$"\"{exe}\" {args}");
        // UseShellExecute=false starts the exe directly with the argument string, and the
        // installer does not wait for it.
        Process.Start(new ProcessStartInfo(exe,args){UseShellExecute=false});
    }
}

/// <summary>
/// The office alert helper: a tray icon with no window. It polls the web app's ?api=stores list at
/// once and then every 30 seconds, and shows a balloon for each cart that waits for the office and
/// has not been shown before. Clicking the balloon or the icon opens the web app.
/// </summary>
sealed class AlertHelper : ApplicationContext
{
    /// <summary>
    /// One client for every poll of the stores endpoint.
    /// </summary>
    readonly HttpClient http = new();
    readonly NotifyIcon icon = new(){Icon=SystemIcons.Information,Text="학교 장바구니 신호등 알림",Visible=true};
    /// <summary>
    /// A Windows Forms timer raises Tick on the UI thread every 30,000 ms, so Poll and the balloon
    /// calls run on the thread that owns the icon.
    /// </summary>
    readonly System.Windows.Forms.Timer timer = new(){Interval=30000};
    /// <summary>
    /// Keys of rows already announced. The set lives only as long as the process, so after the next
    /// sign-in every row still waiting is announced once more.
    /// </summary>
    readonly HashSet<string> seen = new();
    /// <summary>
    /// The text of the last non-list answer, kept so the same failure is shown only once in a row.
    /// </summary>
    readonly string webUrl, helperKey; string? lastError;

    /// <summary>
    /// Stores the URL and key, then wires the tray menu and clicks. Polling begins only when Start
    /// is called.
    /// </summary>
    public AlertHelper(string webUrl, string helperKey)
    {
        this.webUrl=webUrl; this.helperKey=helperKey;
        // "종료" stops the timer and hides the icon before ExitThread ends Application.Run, so no
        // icon is left behind in the tray.
        var menu=new ContextMenuStrip(); menu.Items.Add("열기",null,(_,__)=>InstallerForm.OpenUrl(webUrl)); menu.Items.Add("종료",null,(_,__)=>{ timer.Stop(); icon.Visible=false; ExitThread(); });
        // Only a left click opens the web app. A right click is left to the context menu.
        icon.ContextMenuStrip=menu; icon.BalloonTipClicked+=(_,__)=>InstallerForm.OpenUrl(webUrl); icon.MouseClick+=(_,e)=>{ if(e.Button==MouseButtons.Left) InstallerForm.OpenUrl(webUrl); };
    }

    /// <summary>
    /// Hooks the tick, starts the timer and polls once at once, so waiting carts are announced
    /// without a 30-second delay. Main calls this before Application.Run.
    /// </summary>
    internal void Start() { timer.Tick+=(_,__)=>Poll(); timer.Start(); Poll(); }

    /// <summary>
    /// async void because it serves as an event handler. After the await it resumes on the UI
    /// thread and shows one 10-second balloon per new message, in list order.
    /// </summary>
    async void Poll() { foreach(var m in await PollAsync()) icon.ShowBalloonTip(10000,"학교 장바구니 신호등",m,ToolTipIcon.Info); }

    /// <summary>
    /// This fetches the list once and returns the messages to show. A failed request is reported
    /// like any other answer that is not a list.
    /// </summary>
    internal async Task<List<string>> PollAsync()
    {
        string answer;
        // The key is percent-encoded and appended as a query string to the deployed address. Any
        // exception, such as a timeout or DNS failure, turns its message into the answer, and
        // Check then reports it as a non-list answer.
        try { answer=await http.GetStringAsync(webUrl+"?api=stores&key="+InstallerForm.E(helperKey)); }
        catch(Exception ex) { answer=ex.Message; }
        // Check, not this method, decides what is new, so success and failure answers take the
        // same path.
        return Check(answer);
    }

    /// <summary>
    /// A row waiting for the office (결제대기) is reported once, keyed by its requestId, or else by
    /// its shop and start time. An answer that is not a list is reported once until it changes.
    /// </summary>
    internal List<string> Check(string answer)
    {
        // shown collects only the messages new to this call. An empty list means nothing to
        // display.
        var shown=new List<string>(); JsonArray? rows=null;
        // Only JSON syntax errors are caught. Valid JSON that is not an array, such as the
        // script's {"error":"unauthorized"}, parses but becomes null through the as cast.
        try { rows=JsonNode.Parse(answer) as JsonArray; } catch(JsonException) { }
        // Two polls that fail with the same text produce one message, not two. Because lastError
        // is cleared on every good answer, the same failure is reported again if it recurs after a
        // success.
        if(rows==null) { if(answer!=lastError) shown.Add("알림 정보를 받지 못했습니다: "+answer); lastError=answer; return shown; }
        // A valid list clears the error memory, so a later failure with the same text is reported
        // again.
        lastError=null;
        foreach(var row in rows)
        {
            // A missing or null field reads as "", so a row without requestId falls through to the
            // shop-and-start-time key.
            string V(string k) => row?[k]?.ToString() ?? "";
            // The rows include standard shops in every state, but only those with status 결제대기,
            // plus the concurrent requests the script marks the same way, lead to an alert.
            if(V("status")!="결제대기") continue;
            // HashSet.Add returns false for a key already seen, so each waiting cart alerts once.
            // Concurrent requests key on their requestId. Standard shops key on shop, a newline
            // and startTime, so a new use of the same shop gets a new start time and alerts again.
            if(seen.Add(V("requestId") is {Length:>0} id ? id : V("store")+"\n"+V("startTime"))) shown.Add($"{V("store")} 구매 대기\n{V("user")} · {V("requisition")}");
        }
        return shown;
    }
}
