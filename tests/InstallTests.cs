/*
 * Drives the installer end to end against the StandIn server. Pressing the install button fills
 * the status sheet, creates and deploys the bound script project, writes a shortcut and registers
 * the alert helper, and the typed secrets are then tried through the deployed app. The other tests
 * reach private members by reflection to check a refused OAuth sign-in, token renewal near expiry
 * and how Explain rewords API errors.
 */
using System.Text.Json.Nodes;

namespace SchoolCartAutoInstaller.Tests;

public class InstallTests
{
    [Fact]
    public void TheButtonInstallsTheWebAppAndTheHelper()
    {
        using var google = new StandIn();
        var app = google.Install("0123", "0456", "우리학교코드");
        Assert.Contains("6/6 자동 설치가 완료되었습니다.", app.Log);
        Assert.Contains("학교 전용 주소: " + app.WebUrl, app.Log);
        Assert.StartsWith(google.Base + "/script.google.com/macros/s/", app.WebUrl);
        Assert.True(app.CopyEnabled && app.OpenEnabled);
        Assert.Contains("이 PC를 행정실 알림 PC로 자동 설정했습니다.", app.Log);
        // The shortcut is an Internet Shortcut file with CRLF line ends, written in the test
        // binaries' folder and pointing at the deployed address.
        Assert.Equal("[InternetShortcut]\r\nURL=" + app.WebUrl + "\r\n", File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "우리학교 장바구니 신호등.url")));
        Assert.Single(google.Helpers());

        var held = google.Held();
        var cells = held["spreadsheets"]![0]!["sheets"]!["상태"]!.AsArray();
        // The header holds the eight shop columns, an empty column at index 8, then the
        // setting-name and value columns at 9 and 10.
        Assert.Equal(new[] { "쇼핑몰", "상태", "사용자", "품의명", "시작시간", "완료시간", "관리방식", "쇼핑몰URL", "", "설정항목", "값" }, cells[0]!.AsArray().Select(c => (string)c!));
        Assert.Equal(new[] { "아이스크림몰", "동시사용가능", "", "", "", "", "동시사용", "https://i-screammall.co.kr/" }, cells[6]!.AsArray().Take(8).Select(c => (string)c!));
        // Rows 1 to 4 name the four secrets in column 9; WebAppTests checks that their value
        // column, 10, is left empty.
        Assert.Equal(new[] { "행정실비밀번호", "관리자비밀번호", "교직원접속코드", "알림도우미키" }, cells.Skip(1).Take(4).Select(r => (string)r![9]!));
        // The secrets as typed, a leading zero kept: the access code signs in, the admin PIN verifies, the helper key lists.
        string token = (string)google.Run(app, "authenticateAccess", "우리학교코드")!["token"]!;
        Assert.True((bool)google.Run(app, "resetStore", token, "G마켓", "0456")!["ok"]!);
        Assert.StartsWith("[", google.Get(app, "?api=stores&key=" + app.HelperKey));
        var project = held["projects"]![0]!;
        // The script project is bound to the created spreadsheet: its parentId is the
        // spreadsheet's id.
        Assert.Equal((string)held["spreadsheets"]![0]!["spreadsheetId"]!, (string)project["parentId"]!);
        Assert.Equal(new[] { "Code", "Index", "appsscript" }, project["files"]!.AsArray().Select(f => (string)f!["name"]!));
        Assert.Equal(1, (int)project["versions"]!);
    }

    [Fact]
    public async Task RefusedConsentFailsTheSignInWithAccessDenied()
    {
        using var google = new StandIn(deny: true);
        // OAuthAsync is private, so it is invoked by reflection on the UI thread. With consent
        // refused, the awaited task throws an Exception whose message is the OAuth error code.
        var e = await Assert.ThrowsAsync<Exception>(() => StandIn.OnUi(() => (Task)StandIn.Call(new InstallerForm(), "OAuthAsync")));
        Assert.Equal("access_denied", e.Message);
    }

    [Fact]
    public async Task ATokenNearItsExpiryIsRenewedBeforeTheNextCall()
    {
        using var google = new StandIn();
        var form = StandIn.OnUi(() => new InstallerForm());
        await StandIn.OnUi(() => (Task)StandIn.Call(form, "OAuthAsync"));
        string first = StandIn.Field<string>(form, "accessToken");
        // Moving the expiry to one minute ahead makes the next API call renew the token first. The
        // renewed expiry lies more than fifty minutes out.
        StandIn.SetField(form, "expires", DateTime.UtcNow.AddMinutes(1));
        await StandIn.OnUi(() => (Task<string>)StandIn.Call(form, "CreateSheetAsync"));
        Assert.NotEqual(first, StandIn.Field<string>(form, "accessToken"));
        Assert.True(StandIn.Field<DateTime>(form, "expires") > DateTime.UtcNow.AddMinutes(50));
    }

    [Fact]
    public void ExplainTurnsApiErrorsIntoGuidance()
    {
        var form = StandIn.OnUi(() => new InstallerForm());
        string Explain(string m) => (string)StandIn.Call(form, "Explain", m);
        Assert.StartsWith("Google이 Apps Script API 접근을 허용하지 않았습니다.", Explain("403 Forbidden: {}"));
        Assert.StartsWith("Google이 Apps Script API 접근을 허용하지 않았습니다.", Explain("400: PERMISSION_DENIED"));
        Assert.StartsWith("Google 권한 승인이 취소되었거나 차단되었습니다.", Explain("access_denied"));
        // A message that matches none of the known patterns comes back unchanged.
        Assert.Equal("500 Internal: boom", Explain("500 Internal: boom"));
    }
}
