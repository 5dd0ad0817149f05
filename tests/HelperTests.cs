/*
 * Tests AlertHelper.Check, which turns a JSON answer from the web app into alert texts. Each
 * waiting cart yields one text the first time it appears, and a repeat of the same answer yields
 * nothing. An answer that is not a list yields its text once.
 */
namespace SchoolCartAutoInstaller.Tests;

public class HelperTests
{
    [Fact]
    public void APendingCartIsReportedOnceAndOtherStatusesNot()
    {
        var helper = StandIn.OnUi(() => new AlertHelper("http://127.0.0.1:9/exec", "key"));
        string rows = """
            [{"store":"G마켓","status":"결제대기","user":"홍길동","requisition":"실험재료","startTime":"2026-12-13 10:00"},
             {"store":"옥션","status":"담는중","user":"김철수","requisition":"문구","startTime":"2026-12-13 10:01"},
             {"store":"아이스크림몰","status":"결제대기","user":"이영희","requisition":"교구","startTime":"2026-12-13 10:02","requestId":"a"},
             {"store":"아이스크림몰","status":"결제대기","user":"박민수","requisition":"도서","startTime":"2026-12-13 10:02","requestId":"b"}]
            """;
        // Only the 결제대기 rows report, as "<shop> 구매 대기" followed by user · requisition. The 담는중 row
        // is skipped, and two rows of one shop with different requestId values both report.
        Assert.Equal(new[] { "G마켓 구매 대기\n홍길동 · 실험재료", "아이스크림몰 구매 대기\n이영희 · 교구", "아이스크림몰 구매 대기\n박민수 · 도서" }, helper.Check(rows));
        // The same rows checked again report nothing, so a cart is announced once however often it
        // is seen.
        Assert.Empty(helper.Check(rows));
    }

    [Fact]
    public void AnAnswerThatIsNotAListIsShownOnce()
    {
        var helper = StandIn.OnUi(() => new AlertHelper("http://127.0.0.1:9/exec", "key"));
        Assert.Contains("unauthorized", Assert.Single(helper.Check("""{"error":"unauthorized"}""")));
        Assert.Empty(helper.Check("""{"error":"unauthorized"}"""));
    }
}
