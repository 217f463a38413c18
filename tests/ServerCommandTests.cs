using System.IO;
using System.Threading;
using Stubs;
using Xunit;

public class ServerCommandTests
{
    [Fact]
    public void GetSessionListAndSessionListUpdates()
    {
        using (ServerHarness h = new ServerHarness())
        {
            Connector a = h.LogIn("A");
            a.SendCmd("cmd=getsessionlist;sessionname=A;taskid=1");
            // WaitFor entries read "stream:payload"; commands arrive on the stream named cmd.
            Assert.NotNull(a.WaitFor("cmd:cmd=taskresponse;taskid=1;response=SessionList:A"));
            Assert.True(a.OpenDataStream("updates"));
            a.SendCmd("cmd=startsessionlistupdates;streamname=updates");
            // The first update on the new stream lists only A.
            Assert.NotNull(a.WaitFor("updates:cmd=sessionlistupdate;A"));
            h.LogIn("B");
            // The order of the names in the update is not fixed, so either order is accepted.
            string update = a.WaitFor("updates:cmd=sessionlistupdate;A\\B") ?? a.WaitFor("updates:cmd=sessionlistupdate;B\\A");
            Assert.NotNull(update);
        }
    }

    [Fact]
    public void CommandsForATargetClientAreForwardedOrAnswered()
    {
        using (ServerHarness h = new ServerHarness())
        {
            Connector a = h.LogIn("A");
            Connector b = h.LogIn("B");
            // The command is sent inside <cmd> tags but reaches B without them.
            a.SendCmd("<cmd>cmd=ping;targetclient=B;sessionname=A;taskid=2</cmd>");
            Assert.NotNull(b.WaitFor("cmd:cmd=ping;targetclient=B;sessionname=A;taskid=2"));
            // An unknown target is answered to the sender rather than forwarded.
            a.SendCmd("cmd=ping;targetclient=Z;sessionname=A;taskid=3");
            Assert.NotNull(a.WaitFor("cmd:cmd=taskresponse;taskid=3;response=Session not found"));
        }
    }

    [Fact]
    public void ARelayPairJoinsTwoConnectorsUntilItIsClosed()
    {
        using (ServerHarness h = new ServerHarness())
        {
            Connector a = h.LogIn("A");
            Connector b = h.LogIn("B");
            // sessionname names the far end (B) and remotesessionname the requester (A). The wait
            // is 20 seconds instead of the default.
            a.SendCmd("cmd=createrelaypair;sessionname=B;remotesessionname=A;taskid=4;streamname=relay");
            Assert.NotNull(a.WaitFor("cmd:cmd=taskresponse;taskid=4;response=ok", 20));
            a.SendText("relay", "to b");
            Assert.NotNull(b.WaitFor("relay:to b"));
            b.SendText("relay", "to a");
            Assert.NotNull(a.WaitFor("relay:to a"));
            a.SendCmd("cmd=closedatastream;sessionname=A;streamname=relay");
            // Closing one end tells the other to close its end silently, with
            // sessionname=closePair.
            Assert.NotNull(b.WaitFor("cmd:cmd=closedatastream;streamname=relay;silently=true;sessionname=closePair"));
            a.SendCmd("cmd=createrelaypair;sessionname=Z;remotesessionname=A;taskid=5;streamname=relay2");
            Assert.NotNull(a.WaitFor("cmd:cmd=taskresponse;taskid=5;response=Session Z was not found in the collection."));
        }
    }

    [Fact]
    public void CloseDataStreamMsgAndShutdown()
    {
        using (ServerHarness h = new ServerHarness())
        {
            Connector a = h.LogIn("A");
            string errMsg = "";
            Assert.True(h.Server.SendText("first", "A", ref errMsg), errMsg);
            a.SendCmd("cmd=closedatastream;sessionname=A;streamname=SYSTEM_AUTO_UTILITY_STREAM");
            Assert.True(h.WasHeard("A|SYSTEM_AUTO_UTILITY_STREAM closed."));
            // Once the connector has closed the auto stream, sending to it fails.
            Assert.False(h.Server.SendText("second", "A", "SYSTEM_AUTO_UTILITY_STREAM", ref errMsg));
            // A msg= line reaches the server callback under the tag cmdMsg, with ": " and "=" kept
            // in the text.
            a.SendCmd("msg=hello: a=b");
            Assert.True(h.WasHeard("A|cmdMsg:hello: a=b"));
            a.SendCmd("cmd=shutdown");
            Assert.True(h.WasHeard("A|Disconnected."));
            Assert.True(ServerHarness.Eventually(() => !a.LoggedIn));
            Assert.Empty(h.Server.GetConnectedSessionIDs());
        }
    }

    [Fact]
    public void SendDirectoryContentsListsFoldersAndFiles()
    {
        string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        Directory.CreateDirectory(Path.Combine(folder, "sub"));
        File.WriteAllText(Path.Combine(folder, "file.txt"), "abc");
        using (ServerHarness h = new ServerHarness())
        {
            Connector a = h.LogIn("A");
            // Here taskid carries the folder path. Folders are listed as //name and files as
            // //name:size. "abc" is 3 bytes, hence file.txt:3.
            a.SendCmd("cmd=senddirectorycontents;sessionname=A;taskid=" + folder);
            Assert.NotNull(a.WaitFor("SYSTEM_AUTO_UTILITY_STREAM:DIRECTORY_CONTENTS:://sub::FILES:://file.txt:3"));
        }
        Directory.Delete(folder, true);
    }
}
