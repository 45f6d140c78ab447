/*
 * Extracts embedded text from PDF bytes in a separate process run by the application's own
 * executable. Read writes the bytes to a temporary file and starts that executable with
 * "--pdf-text", the input path and the output path. It then turns the exit code into text or an
 * IOException whose message begins "PDF unsearched". Worker reads a PDF file and returns the same
 * codes Read checks: 0 after writing the text, 3 when size limits are exceeded, 2 on any
 * exception. All Read calls share one semaphore, so at most two helper processes run at once.
 */
using System.Diagnostics;
using System.Runtime.ExceptionServices;
using System.Text;
using UglyToad.PdfPig;
using UglyToad.PdfPig.DocumentLayoutAnalysis.TextExtractor;

namespace SiteChecker;

public static class PdfText
{
    /// <summary>
    /// Static and shared by every Read call, with two slots. Read waits for a slot with the
    /// timeout-linked token, so time spent queuing counts against the five-second allowance.
    /// </summary>
    private static readonly SemaphoreSlim Slots = new(2);
    public static int Worker(string input, string output)
    {
        // The page limit is checked before any text is extracted. The character limit is checked
        // after each page is appended, so one page may overshoot before Worker returns 3, and no
        // output file is written.
        try { using var doc = PdfDocument.Open(input); var sb = new StringBuilder(); if (doc.NumberOfPages>20) return 3;
        foreach (var p in doc.GetPages()) { sb.AppendLine(ContentOrderTextExtractor.GetText(p)); if (sb.Length>200000) return 3; }
        File.WriteAllText(output, sb.ToString(), Encoding.UTF8); return 0; }
        catch { return 2; }
    }
    public static async Task<string> Read(byte[] data, CancellationToken token)
    {
        // The linked source cancels on the caller's token or after five seconds. The timer starts
        // here, before the slot wait and the temp-file write. A GUID keeps each call's temp file
        // names distinct, and the output path is the input path plus ".txt".
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(token); cts.CancelAfter(TimeSpan.FromSeconds(5)); bool entered=false; var input=Path.Combine(Path.GetTempPath(),"sitechecker-"+Guid.NewGuid().ToString("N")+".pdf"); var output=input+".txt";
        // Setting entered only after the wait succeeds means finally releases a slot only when
        // this call actually took one.
        try { await Slots.WaitAsync(cts.Token); entered=true; await File.WriteAllBytesAsync(input,data,cts.Token); var info=new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory,"SiteChecker.exe")){UseShellExecute=false,CreateNoWindow=true,WindowStyle=ProcessWindowStyle.Hidden};
            foreach(var a in new[]{"--pdf-text",input,output}) info.ArgumentList.Add(a); using var p=Process.Start(info) ?? throw new IOException("PDF text helper could not start.");
            // On timeout or cancellation the whole process tree is killed. The exit is awaited
            // without a token, and then the original exception is rethrown with its stack trace.
            // The catch blocks below turn a timeout into an IOException, but a genuine caller
            // cancellation is left as it is.
            try { await p.WaitForExitAsync(cts.Token); } catch(Exception ex) { if(!p.HasExited) { p.Kill(true); await p.WaitForExitAsync(); } ExceptionDispatchInfo.Capture(ex).Throw(); }
            // Whitespace-only output is treated as a failure, the same as an extraction error.
            if(p.ExitCode==3) throw new IOException("PDF unsearched: exceeds 20 pages or 200,000 text characters."); if(p.ExitCode!=0) throw new IOException("PDF unsearched: unreadable or protected document."); var text=await File.ReadAllTextAsync(output,cts.Token); if(string.IsNullOrWhiteSpace(text)) throw new IOException("PDF unsearched: no embedded text; OCR is disabled."); return text;
        } catch(OperationCanceledException) when(!token.IsCancellationRequested) { throw new IOException("PDF unsearched: five-second text processing allowance expired."); }
        // A helper that cannot start fails this document only, like any other unreadable PDF.
        catch(System.ComponentModel.Win32Exception ex) { throw new IOException("PDF unsearched: text helper could not start.", ex); }
        finally { try { File.Delete(input); File.Delete(output);} catch(IOException){} if(entered) Slots.Release(); }
    }
}
