using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using SeldeVo;
using Xunit;

public class BackendTests {
  static readonly int Port;
  static BackendTests() {
    // Binding port 0 lets the OS choose a free port; the number is read and the listener released
    // so the backend can bind it.
    var l = new TcpListener(IPAddress.Loopback, 0); l.Start(); Port = ((IPEndPoint)l.LocalEndpoint).Port; l.Stop();
    Environment.SetEnvironmentVariable("ELRONIA_BACKEND", "http://127.0.0.1:" + Port);
  }
  /// <summary>
  /// Starts the stand-in with one account and the given token lifetime, runs the test against it and stops it.
  /// </summary>
  static async Task Serve(int tokenSeconds, Func<Backend, Task> test) {
    string config = Path.GetTempFileName();
    File.WriteAllText(config, "{\"tokenSeconds\":" + tokenSeconds + ",\"accounts\":[{\"email\":\"beta@example.com\",\"password\":\"geheim\"}],\"slots\":{\"BASIC\":3,\"PRO\":2,\"ULTIMATE\":0}}");
    var backend = new Backend(config, Port); backend.Start();
    try { await test(backend); } finally { backend.Stop(); File.Delete(config); }
  }

  [Fact]
  public Task LoginReserveAndApproval() => Serve(3600, async backend => {
    var api = new Api();
    // A wrong password makes the backend answer 400 with "Invalid login credentials", which must
    // come back as the exception message and leave no token.
    Assert.Equal("Invalid login credentials", (await Assert.ThrowsAsync<InvalidOperationException>(() => api.Login("beta@example.com", "falsch"))).Message);
    Assert.Null(api.Token);
    await api.Login("beta@example.com", "geheim");
    // PRO has capacity 2 and no orders yet, so 2 remain.
    Assert.Equal("2 / 2 frei", (await api.Slots())["PRO"]);
    await api.Reserve("PRO");
    Assert.Equal("pending", Api.Str(api.Orders["PRO"], "status"));
    Assert.False(api.Has("BASIC"));
    // Remaining counts every order that is not rejected, so the pending PRO order gives 2 - 1 = 1.
    Assert.Equal("1 / 2 frei", (await api.Slots())["PRO"]);
    // ULTIMATE has capacity 0, so Remaining is 0 and the backend refuses with this message.
    Assert.Equal("Keine freien Plätze mehr für ULTIMATE.", (await Assert.ThrowsAsync<InvalidOperationException>(() => api.Reserve("ULTIMATE"))).Message);
    // Only after approval and a Refresh must PRO also unlock BASIC, while ULTIMATE stays locked.
    backend.SetStatus(Api.Str(api.Orders["PRO"], "id"), "approved");
    await api.Refresh();
    Assert.True(api.Has("BASIC") && api.Has("PRO"));
    Assert.False(api.Has("ULTIMATE"));
  });

  [Fact]
  public Task RefreshRenewsATokenThatExpiresWithinTwoMinutes() => Serve(60, async backend => {
    var api = new Api();
    await api.Login("beta@example.com", "geheim");
    string token = api.Token;
    await api.Refresh();
    Assert.NotEqual(token, api.Token);
    Assert.NotNull(api.User);
  });

  [Fact]
  public Task PackagesRefreshDisposesTheCardsItReplaces() => Serve(3600, backend => {
    // A WindowsFormsSynchronizationContext makes the awaits inside LoadSlots resume on this
    // thread; DoEvents pumps those continuations until the task completes, and the previous
    // context is put back in finally.
    var context = SynchronizationContext.Current;
    SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
    try {
      using (var form = new MainForm()) {
        Func<string, object, object> call = (name, arg) => typeof(MainForm).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(form, new[] { arg });
        call("ShowPage", "Pakete");
        var content = (Control)typeof(MainForm).GetField("content", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
        // The cards present before the reload are captured here so the test can check that each of
        // them was disposed.
        var cards = content.Controls.Cast<Control>().ToArray();
        var refresh = (Task)call("LoadSlots", false);
        while (!refresh.IsCompleted) Application.DoEvents();
        Assert.All(cards, c => Assert.True(c.IsDisposed));
      }
    } finally { SynchronizationContext.SetSynchronizationContext(context); }
    return Task.CompletedTask;
  });
}
