using Xunit;

public class StartTests {
    [Fact]
    public async Task StartShowsNotSetUpNoteAndAnswersSimstatus() {
        using var dt = new Dt();
        Assert.Contains("NOTE: Sign-in is not set up", dt.Output);
        Assert.Contains("Server running at http://localhost:" + dt.Port + "/", dt.Output);
        var r = await Dt.Get(dt.Client("127.0.0.1"), "/simstatus");
        Assert.Contains("\"sim\":false", r.Body);
        Assert.Contains("\"port\":" + dt.Port, r.Body);
    }
}
