using System;
using Microsoft.Win32;
using VSHub;
using VSStandIns;
using Xunit;

public class SmokeTests
{
    [Fact]
    public void HubAndView()
    {
        Hub.Get().Initialize(Registry.CurrentUser.CreateSubKey(@"Software\VSHubTests\AppRoot"));
        TextBufferStandIn qBuf = new TextBufferStandIn("abc\r\n  def\r\nghi");
        ViEmuBuffer qBuffer = ViEmuBuffer.FromTextBuffer(qBuf);
        ViEmuView qView = new ViEmuView(qBuffer, null, null);
        qView.Initialize(new EditorOptionsStandIn());
        qView.BufferOps.JoinLines(0);
        Assert.Equal("abc def\r\nghi", qBuf.CurrentSnapshot.GetText());
    }
}
