/*
 * Calls the deployed web app over HTTP the way its page and the alert helper do, each test on a
 * fresh install with office PIN 0123, admin PIN 0456 and the typed access code. The constructor
 * signs in once, and every Run passes that token first. Refusals come back as ok false with a
 * message, while guard failures such as AUTH_REQUIRED are errors that Run throws.
 */
using System.Text.Json.Nodes;

namespace SchoolCartAutoInstaller.Tests;

/// <summary>The web app as the installer deployed it to the stand-in, called over HTTP as its page and the helper call it.</summary>
public sealed class WebAppTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets its own server and install,
    /// which Dispose ends.
    /// </summary>
    readonly StandIn google = new();
    readonly StandIn.Installed app;
    readonly string token;

    public WebAppTests() { app = google.Install("0123", "0456", "우리학교코드"); token = (string)Run("authenticateAccess", "우리학교코드")!["token"]!; }
    public void Dispose() => google.Dispose();

    JsonNode? Run(string fn, params string[] args) => google.Run(app, fn, args);
    /// <summary>
    /// Returns null when no shop has that name, which the delete check relies on.
    /// </summary>
    JsonNode? Store(string name) => Run("getState", token)!["stores"]!.AsArray().FirstOrDefault(s => (string)s!["store"]! == name);
    static string Status(JsonNode? store) => (string)store!["status"]!;
    static void Ok(JsonNode? answer) => Assert.True((bool)answer!["ok"]!, answer.ToJsonString());
    static void Refused(string message, JsonNode? answer) { Assert.False((bool)answer!["ok"]!); Assert.Equal(message, (string)answer["message"]!); }

    [Fact]
    public void StaffSignInGuardsEveryCallAndMovesTheSecretsOutOfTheSheet()
    {
        Assert.Contains("<title>학교 장바구니 신호등</title>", google.Get(app));
        Assert.Contains("교직원 접속 인증", google.Get(app));
        Refused("교직원 접속코드가 맞지 않습니다.", Run("authenticateAccess", "틀린코드"));
        Assert.Equal(6, Run("getState", token)!["stores"]!.AsArray().Count);
        Assert.Equal("AUTH_REQUIRED", Assert.Throws<Exception>(() => Run("getState", "")).Message);
        Assert.Equal("AUTH_REQUIRED", Assert.Throws<Exception>(() => Run("startUse", "위조토큰", "G마켓", "홍길동", "실험재료")).Message);
        var held = google.Held();
        // Column 10 of the four secret rows is empty after install, and the secrets exist only as
        // hashes in the project properties.
        Assert.All(held["spreadsheets"]![0]!["sheets"]!["상태"]!.AsArray().Skip(1).Take(4), row => Assert.Equal("", (string)row![10]!));
        var properties = held["projects"]![0]!["properties"]!.AsObject();
        Assert.All(new[] { "OFFICE_HASH", "ADMIN_HASH", "ACCESS_HASH", "HELPER_HASH" }, key => Assert.True(properties.ContainsKey(key), key));
    }

    [Fact]
    public void ATrafficLightShopGoesFromUseToCartToPurchaseOrIsCancelled()
    {
        Ok(Run("startUse", token, "G마켓", "홍길동", "실험재료"));
        var taken = Store("G마켓");
        Assert.Equal("담는중", Status(taken));
        Assert.Equal("홍길동", (string)taken!["user"]!);
        // A taken shop refuses a second user, and it refuses payment until finishCart moves it to
        // 결제대기.
        Refused("이미 다른 사용자가 사용 중입니다.", Run("startUse", token, "G마켓", "김철수", "문구"));
        Refused("구매 대기 상태가 아닙니다.", Run("completePurchase", token, "G마켓", "0123"));
        Ok(Run("finishCart", token, "G마켓"));
        Assert.Equal("결제대기", Status(Store("G마켓")));
        // The office PIN without its leading zero is refused, so the zero is part of the PIN.
        Refused("행정실 비밀번호가 맞지 않습니다.", Run("completePurchase", token, "G마켓", "123"));
        Ok(Run("completePurchase", token, "G마켓", "0123"));
        var freed = Store("G마켓");
        Assert.Equal("사용가능", Status(freed));
        Assert.Equal("", (string)freed!["user"]!);

        Ok(Run("startUse", token, "옥션", "홍길동", "도서"));
        Ok(Run("cancelUse", token, "옥션"));
        Assert.Equal("사용가능", Status(Store("옥션")));
        Refused("취소할 수 있는 상태가 아닙니다.", Run("cancelUse", token, "옥션"));
    }

    [Fact]
    public void AConcurrentShopTakesRequestsThatTheOfficeCompletes()
    {
        // A 동시사용 shop cannot be taken with startUse, and an ordinary shop takes no requests.
        // Requests are listed in the order they were added.
        Refused("동시사용 쇼핑몰입니다.", Run("startUse", token, "아이스크림몰", "이영희", "교구"));
        Refused("동시사용 쇼핑몰이 아닙니다.", Run("addConcurrentRequest", token, "G마켓", "이영희", "교구"));
        Ok(Run("addConcurrentRequest", token, "아이스크림몰", "이영희", "교구"));
        Ok(Run("addConcurrentRequest", token, "아이스크림몰", "박민수", "도서"));
        var requests = Run("getState", token)!["requests"]!.AsArray();
        Assert.Equal(new[] { "이영희", "박민수" }, requests.Select(r => (string)r!["user"]!));
        string id = (string)requests[0]!["id"]!;
        Refused("행정실 비밀번호가 맞지 않습니다.", Run("completeConcurrentRequest", token, id, "9999"));
        Ok(Run("completeConcurrentRequest", token, id, "0123"));
        Assert.Equal("박민수", (string)Assert.Single(Run("getState", token)!["requests"]!.AsArray())!["user"]!);
        // A completed request is gone, so completing it again is refused.
        Refused("구매 대기 요청을 찾을 수 없습니다.", Run("completeConcurrentRequest", token, id, "0123"));
    }

    [Fact]
    public void TheAdminResetsAShopAndChangesThePins()
    {
        Ok(Run("startUse", token, "G마켓", "홍길동", "실험재료"));
        Refused("관리자 비밀번호가 맞지 않습니다.", Run("resetStore", token, "G마켓", "0123"));
        Ok(Run("resetStore", token, "G마켓", "0456"));
        Assert.Equal("사용가능", Status(Store("G마켓")));

        // changePins takes the current admin PIN, then the new office and admin PINs. A non-digit
        // PIN is refused, and after the change only the new PINs work.
        Refused("비밀번호는 숫자 4~12자리로 입력해 주세요.", Run("changePins", token, "0456", "12a4", "5678"));
        Ok(Run("changePins", token, "0456", "1234", "5678"));
        Refused("관리자 비밀번호가 맞지 않습니다.", Run("resetStore", token, "G마켓", "0456"));
        Ok(Run("resetStore", token, "G마켓", "5678"));
        Ok(Run("startUse", token, "G마켓", "홍길동", "실험재료")); Ok(Run("finishCart", token, "G마켓"));
        Refused("행정실 비밀번호가 맞지 않습니다.", Run("completePurchase", token, "G마켓", "0123"));
        Ok(Run("completePurchase", token, "G마켓", "1234"));
    }

    [Fact]
    public void TheAdminAddsEditsAndDeletesShopsButNotOneInUse()
    {
        Refused("같은 이름의 쇼핑몰이 이미 있습니다.", Run("addStore", token, "0456", "옥션", "https://a.example/", "신호등"));
        Refused("주소는 http:// 또는 https://로 시작해야 합니다.", Run("addStore", token, "0456", "문구몰", "a.example", "신호등"));
        Ok(Run("deleteStore", token, "0456", "예스24"));
        Assert.Null(Store("예스24"));
        Ok(Run("addStore", token, "0456", "문구몰", "https://a.example/", "신호등"));
        Assert.Equal(new[] { "G마켓", "옥션", "문구몰", "11번가", "다이소몰", "아이스크림몰" }, Run("getState", token)!["stores"]!.AsArray().Select(s => (string)s!["store"]!));
        Ok(Run("updateStore", token, "0456", "문구몰", "교구몰", "https://b.example/", "동시사용"));
        var edited = Store("교구몰");
        Assert.Equal("동시사용가능", Status(edited));
        Assert.Equal("https://b.example/", (string)edited!["url"]!);
        // A shop named with an apostrophe keeps working buttons on the page.
        Ok(Run("addStore", token, "0456", "Kid's 몰", "https://c.example/", "신호등"));
        // Buttons runs the served page's own render and each card's onclick. The apostrophe must
        // survive HTML escaping for start to receive the whole name.
        Assert.Contains("start(Kid's 몰)", google.Buttons(app, Run("getState", token)!["stores"]!));

        Ok(Run("startUse", token, "옥션", "홍길동", "도서"));
        Refused("사용 중인 쇼핑몰은 수정할 수 없습니다.", Run("updateStore", token, "0456", "옥션", "옥션2", "https://a.example/", "신호등"));
        Refused("사용 중인 쇼핑몰은 삭제할 수 없습니다.", Run("deleteStore", token, "0456", "옥션"));
    }

    [Fact]
    public void TerminatingTheSchoolEndsThePageAndTheHelperList()
    {
        Refused("관리자 비밀번호가 맞지 않습니다.", Run("terminateSchool", token, "0123"));
        // Termination answers terminated rather than ok. Afterwards the page shows the ended
        // notice, the helper list is empty, calls throw SCHOOL_TERMINATED and the status sheet is
        // cleared.
        Assert.True((bool)Run("terminateSchool", token, "0456")!["terminated"]!);
        Assert.Contains("이 학교의 장바구니 신호등은 사용이 종료되었습니다.", google.Get(app));
        Assert.Equal("[]", google.Get(app, "?api=stores&key=" + app.HelperKey));
        Assert.Equal("SCHOOL_TERMINATED", Assert.Throws<Exception>(() => Run("getState", token)).Message);
        Assert.Empty(google.Held()["spreadsheets"]![0]!["sheets"]!["상태"]!.AsArray());
    }

    [Fact]
    public async Task TheAlertHelperReportsAFinishedCartOnce()
    {
        Assert.Equal("""{"error":"unauthorized"}""", google.Get(app, "?api=stores&key=틀린키"));
        var helper = StandIn.OnUi(() => new AlertHelper(app.WebUrl, app.HelperKey));
        Assert.Empty(await helper.PollAsync());
        Ok(Run("startUse", token, "G마켓", "홍길동", "실험재료"));
        // A cart still being filled raises no alert. After finishCart and a concurrent request,
        // both report on the next poll, and a further poll repeats nothing.
        Assert.Empty(await helper.PollAsync());
        Ok(Run("finishCart", token, "G마켓"));
        Ok(Run("addConcurrentRequest", token, "아이스크림몰", "이영희", "교구"));
        Assert.Equal(new[] { "G마켓 구매 대기\n홍길동 · 실험재료", "아이스크림몰 구매 대기\n이영희 · 교구" }, await helper.PollAsync());
        Assert.Empty(await helper.PollAsync());
    }
}
