/*
 * Checks the files written by the Log singleton and the append behaviour of FilesOperation, each
 * against a fresh temp folder. Log.GetIns(folder) roots its output in that folder. Error logs land
 * in Log\<type>\yyyyMM\yyyy-MM-dd.log and readme logs in Readme\<type>\yyyyMM, with an optional
 * name prefixed to the file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using FaceLoginFunc;

public class LogTests
{
    /// <summary>
    /// The trailing separator matters because the tests build paths by plain concatenation.
    /// </summary>
    static string NewFolder() => Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N")) + Path.DirectorySeparatorChar;

    static string Month => DateTime.Now.ToString("yyyyMM") + "\\";
    static string Day => DateTime.Now.ToString("yyyy-MM-dd") + ".log";

    [Fact]
    public void WriteErrorLogAppendsMessageStackAndType()
    {
        var folder = NewFolder();
        Exception error;
        try { throw new InvalidOperationException("boom"); } catch (Exception ex) { error = ex; }

        Log.GetIns(folder).WriteErrorLog(error, Log.LogType.Error);
        // Error and System entries go to separate type folders.
        Log.GetIns(folder).WriteErrorLog(error, Log.LogType.System);

        var log = File.ReadAllText(folder + "Log\\Error\\" + Month + Day);
        Assert.Contains("Error Msg：boom", log);
        Assert.Contains("Stack：", log);
        // The stack text must name this test method, because that is where the exception was
        // thrown.
        Assert.Contains(nameof(WriteErrorLogAppendsMessageStackAndType), log);
        Assert.Contains("Ect：Error", log);
        Assert.Contains("Ect：System", File.ReadAllText(folder + "Log\\System\\" + Month + Day));
    }

    [Fact]
    public void WriteReadmeLogAppendsLinesBetweenRules()
    {
        var folder = NewFolder();
        var log = Log.GetIns(folder);

        log.WriteReadmeLog(new List<string> { "first", "second" }, Log.LogType.OpLog);
        log.WriteReadmeLog(new List<string> { "named" }, Log.LogType.OpLog, "Door");

        var rule = "----------------------------------" + Environment.NewLine;
        var plain = File.ReadAllText(folder + "Readme\\OpLog\\" + Month + Day);
        // Each call writes one block: a dashed rule, then every line prefixed by a bracketed stamp
        // and two spaces, then a closing rule. The anchors prove the file holds nothing else.
        Assert.Matches("^" + rule + @"\[[^\]]+\]  first" + Environment.NewLine + @"\[[^\]]+\]  second" + Environment.NewLine + rule + "$", plain);
        var named = File.ReadAllText(folder + "Readme\\OpLog\\" + Month + "Door_" + Day);
        Assert.Contains("]  named", named);
    }

    [Fact]
    public void SaveFileAppendsAndCreateDirectoryTellsNewFolders()
    {
        var folder = NewFolder();
        var fo = new FilesOperation();

        Assert.True(fo.SaveFile(folder + "sub" + Path.DirectorySeparatorChar, "a.txt", "one", "UTF-8"));
        Assert.True(fo.SaveFile(folder + "sub" + Path.DirectorySeparatorChar, "a.txt", "two", "UTF-8"));
        Assert.Equal("onetwo", File.ReadAllText(folder + "sub" + Path.DirectorySeparatorChar + "a.txt"));
        // An empty file name makes SaveFile return false rather than write.
        Assert.False(fo.SaveFile(folder, "", "x", "UTF-8"));

        // Writers that each make their own FilesOperation, as Log does, must not overwrite each other.
        var block = new string('x', 1000000);
        // The barrier releases both writers into each save together, so the 40 saves of a
        // 1,000,000-character block really overlap. The expected length is 40 block lengths plus 3
        // bytes counted once.
        var start = new System.Threading.Barrier(2);
        System.Threading.Tasks.Parallel.Invoke(Enumerable.Repeat<Action>(() =>
        {
            for (int n = 0; n < 20; n++) { start.SignalAndWait(); new FilesOperation().SaveFile(folder, "c.txt", block, "UTF-8"); }
        }, 2).ToArray());
        Assert.Equal(3 + 40 * block.Length, new FileInfo(folder + "c.txt").Length);

        var created = folder + "made";
        Assert.True(fo.CreateDirectory(created));
        // A second create of an existing folder returns false.
        Assert.False(fo.CreateDirectory(created));
        Directory.Delete(folder, true);
    }
}
