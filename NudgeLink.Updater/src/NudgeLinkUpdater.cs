/*
 * Installs a verified NudgeLink.exe over the current one and rolls back if the new version does
 * not confirm that it started. Main takes the job directory and calls Apply. Apply checks the
 * directory, job.json, the signed manifest.json and candidate.exe, and requires a version newer
 * than the installed target. It then waits for the old process to exit and swaps the file in,
 * keeping a backup. The new instance is launched with the job directory and nonce and must write
 * that nonce to a ready file; if it does not, it is killed and the previous file is restored.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using NudgeLink;

class NudgeLinkUpdater
{
    [STAThread]
    static int Main(string[] args)
    {
        // Exit codes: 2 for a wrong argument count, 0 on success, 1 after a failure that is logged
        // and shown.
        if (args.Length != 1) return 2;
        try { Apply(args[0], null, 25000); return 0; }
        catch (Exception ex)
        {
            UpdatePaths.Log("FAILED: " + ex);
            MessageBox.Show("Η ενημέρωση δεν ολοκληρώθηκε.\n\n" + ex.Message +
                "\n\nΟι ρυθμίσεις και οι συνομιλίες δεν διαγράφονται.", "NudgeLink",
                MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return 1;
        }
    }

    internal static void WaitForParent(UpdateJob job)
    {
        try
        {
            // If no process has this id, or it exits before its start time is read, the parent has
            // already exited, and that ArgumentException, InvalidOperationException or
            // Win32Exception is ignored.
            using (var parent = Process.GetProcessById(job.ParentId))
            {
                // A start time that differs from the recorded one means the id now belongs to
                // another process, so there is nothing to wait for.
                if (parent.StartTime.ToUniversalTime().Ticks != job.ParentStartTicks) return;
                // IOException is not among the caught types, so a timeout aborts Apply before any
                // file is touched.
                if (!parent.WaitForExit(45000)) throw new IOException("Η εφαρμογή δεν έκλεισε. Η παλιά έκδοση διατηρήθηκε.");
            }
        }
        catch (ArgumentException) { }
        catch (InvalidOperationException) { }
        catch (Win32Exception) { }
    }

    internal static void ValidateJob(UpdateJob job)
    {
        Guid nonce;
        // The nonce must be a 32-hex-digit GUID, both parent values must be positive, and Target
        // must be a rooted path to a file named NudgeLink.exe in any letter case.
        if (job == null || !Guid.TryParseExact(job.Nonce, "N", out nonce) ||
            job.ParentId < 1 || job.ParentStartTicks < 1 || String.IsNullOrEmpty(job.Target) ||
            !Path.IsPathRooted(job.Target) ||
            !String.Equals(Path.GetFileName(job.Target), "NudgeLink.exe", StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Μη έγκυρη εργασία ενημέρωσης.");
    }

    internal static void Apply(string jobDirectory, Func<string, string, Process> start = null, int readyTimeout = 25000)
    {
        // Callers can pass their own launcher and timeout; the default starts the exe directly,
        // with its own folder as the working directory.
        if (start == null) start = delegate(string path, string arguments)
        { return Process.Start(new ProcessStartInfo(path, arguments) {
            UseShellExecute = false, WorkingDirectory = Path.GetDirectoryName(path) }); };
        string jobDir = UpdatePaths.ValidateJobDirectory(jobDirectory);
        UpdateJob job = new JavaScriptSerializer().Deserialize<UpdateJob>(UpdatePaths.ReadSmall(Path.Combine(jobDir, "job.json")));
        ValidateJob(job);
        UpdateManifest manifest = UpdateContract.Parse(UpdatePaths.ReadSmall(Path.Combine(jobDir, "manifest.json")));
        string candidate = Path.Combine(jobDir, "candidate.exe");
        UpdateContract.VerifyFile(manifest, candidate);
        var current = AssemblyName.GetAssemblyName(job.Target);
        if (current.Name != "NudgeLink" || new Version(manifest.version) <= current.Version)
            throw new InvalidDataException("Η ενημέρωση δεν είναι νεότερη από την εγκατεστημένη έκδοση.");

        WaitForParent(job);
        string target = Path.GetFullPath(job.Target);
        string backup = target + ".previous";
        string staged = target + "." + job.Nonce + ".new";
        bool replaced = false;
        Process child = null;
        try
        {
            File.Copy(candidate, staged, false);
            // The staged copy is checked again because it is the file actually installed.
            UpdateContract.VerifyFile(manifest, staged);
            // The old target moves to the ".previous" backup while the staged file takes its
            // place.
            File.Replace(staged, target, backup);
            replaced = true;
            UpdatePaths.Log("Installed " + manifest.version + "; waiting for startup confirmation.");
            child = start(target, "--updated \"" + jobDir + "\" " + job.Nonce);
            if (child == null) throw new IOException("Δεν ξεκίνησε η νέα έκδοση.");
            var clock = Stopwatch.StartNew();
            while (clock.ElapsedMilliseconds < readyTimeout)
            {
                if (child.HasExited) throw new IOException("Η νέα έκδοση έκλεισε κατά την εκκίνηση.");
                string ready = Path.Combine(jobDir, "ready");
                // While the new instance is still writing the file, reading it fails with a
                // sharing violation; the next poll reads it again.
                string written = null;
                try { if (File.Exists(ready)) written = UpdatePaths.ReadSmall(ready).Trim(); }
                catch (IOException) { }
                // A missing, unreadable or different ready file leaves written unequal to the
                // nonce, so polling continues every 200 ms until readyTimeout.
                if (written == job.Nonce)
                {
                    File.WriteAllText(Path.Combine(jobDir, "success"), manifest.version);
                    UpdatePaths.Log("SUCCESS " + manifest.version);
                    return;
                }
                Thread.Sleep(200);
            }
            throw new IOException("Η νέα έκδοση δεν επιβεβαίωσε την εκκίνησή της.");
        }
        catch (Exception failure)
        {
            if (child != null)
            {
                // The new instance is stopped first, so the target is no longer running when it is
                // replaced again.
                try { if (!child.HasExited) { child.Kill(); child.WaitForExit(5000); } }
                catch { }
            }
            if (replaced)
            {
                try
                {
                    string rollback = target + "." + job.Nonce + ".rollback";
                    // A copy of the backup is swapped in, so the ".previous" file named in the
                    // error message below stays in place if this fails; the rejected file ends up
                    // as failed.exe in the job directory.
                    File.Copy(backup, rollback, false);
                    File.Replace(rollback, target, Path.Combine(jobDir, "failed.exe"));
                    UpdatePaths.Log("ROLLED BACK: " + failure.Message);
                    start(target, String.Empty);
                }
                catch (Exception rollbackFailure)
                {
                    throw new IOException("Δεν ολοκληρώθηκε η επαναφορά. Το προηγούμενο αρχείο υπάρχει στο " +
                        backup + ". " + rollbackFailure.Message, failure);
                }
            }
            // Rethrows the original failure once any rollback has succeeded.
            throw;
        }
        finally
        {
            if (child != null) child.Dispose();
            // Runs in every outcome; after a successful File.Replace the staged file no longer
            // exists.
            try { if (File.Exists(staged)) File.Delete(staged); } catch { }
        }
    }
}
