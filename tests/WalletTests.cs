/*
 * Runs the built example in a child process with the NoSharedMoney stub loaded, feeds it a
 * scripted session of purchases, and checks the screens and final status it prints.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

public class WalletTests
{
    [Fact]
    public void WithNoSharedMoneyLoadedEachPurchaseComesOutOfTheBuyersOwnWallet()
    {
        // The built example with NoSharedMoney's DLL named, as the README starts it, in its own process
        // so that the wallets touch no other test.
        string root = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../.."));
        // This is the output folder relative to tests, reused so the example and the stub are
        // taken from the same configuration folder.
        string build = Path.GetRelativePath(Path.Combine(root, "tests"), AppContext.BaseDirectory);
        var start = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true };
        start.ArgumentList.Add(Path.Combine(root, "example", build, "Example.dll"));
        start.ArgumentList.Add(Path.Combine(root, "stubs", "NoSharedMoney", build, "NoSharedMoney.dll"));
        using Process example = Process.Start(start);
        example.StandardInput.Write("look 0 1.6 4\nhold f 1\nclick BUY $1000\nscreen\nclick BUY $200\nclick BUY $150\nclick BUY $150\nscreen\nclick BUY $100\nscreen\nstatus\nquit\n");
        example.StandardInput.Close();
        // Splitting at each prompt makes chunk i follow the i-th command: 4 is the screen after
        // the $1000 attempt, 8 after both Time Bombs, 10 after the $100 attempt, 11 the status.
        string[] shown = example.StandardOutput.ReadToEnd().Split("\n> ");
        // Reading all output before waiting keeps the child from blocking on a full output pipe.
        example.WaitForExit();

        Assert.Contains("box \"Not enough money.\"", shown[4]);
        Assert.Contains("box \"Time Bomb purchased for $150.\"", shown[8]);
        Assert.Contains("box \"Not enough money.\"", shown[10]);
        Assert.Contains("Money: $2000\nSlot 0 (selected): Proximity Mine, icon shown, preview hidden\nSlot 1: Time Bomb, icon shown, preview hidden\nSlot 2: Time Bomb, icon shown, preview hidden\nSlot 3: empty", shown[11]);
    }
}
