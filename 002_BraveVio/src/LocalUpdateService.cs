/*
 * Validates a local update archive (.rsupdate or .zip), extracts its payload into a fresh staging
 * folder with size and SHA-256 checks, then writes and launches a PowerShell script that copies
 * the staged files over the install directory once the running process exits. PreparePackage must
 * run first, and its PreparedLocalUpdate carries the stage directory, manifest and version that
 * CreateInstallerScript and LaunchInstaller consume. Cleanup removes the stage when an update is
 * abandoned. The generated script backs up overwritten files, re-hashes each copied file, and on
 * failure restores backups and deletes newly added files.
 */
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace BraveVio;

public static class LocalUpdateService
{
    /// <summary>
    /// Case-insensitive binding lets manifest keys such as "productId" and "ProductId" both map to
    /// the same property.
    /// </summary>
    static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true };

    /// <summary>
    /// Returns only after every manifest file is extracted and its hash verified. Any exception
    /// after the stage folder is created deletes that folder before rethrowing. Passing false for
    /// requireNewerVersion allows reinstalling the same or an older version.
    /// </summary>
    public static PreparedLocalUpdate PreparePackage(
        string packagePath,
        Version currentVersion,
        string dataDirectory,
        bool requireNewerVersion = true)
    {
        if (string.IsNullOrWhiteSpace(packagePath) || !File.Exists(packagePath))
            throw new FileNotFoundException("اختر ملف تحديث محلياً أولاً.", packagePath);

        var extension = Path.GetExtension(packagePath);
        // Both comparisons ignore case, so "PKG.ZIP" is accepted alongside the product's own
        // update extension.
        if (!extension.Equals(AppIdentity.UpdateExtension, StringComparison.OrdinalIgnoreCase) &&
            !extension.Equals(".zip", StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException("صيغة الحزمة غير مدعومة. اختر ملف .rsupdate أو .zip صالحاً.");
        }

        using var archive = ZipFile.OpenRead(packagePath);
        // FullName is the whole entry path, so the manifest must sit at the archive root;
        // "sub/update-manifest.json" does not match.
        var manifestEntry = archive.Entries.FirstOrDefault(entry =>
            entry.FullName.Equals("update-manifest.json", StringComparison.OrdinalIgnoreCase))
            ?? throw new InvalidDataException("الحزمة لا تحتوي على update-manifest.json.");

        // The 512 KiB cap (524,288 bytes) is checked against the entry's declared uncompressed
        // length before any JSON is parsed.
        if (manifestEntry.Length > 512L * 1024L)
            throw new InvalidDataException("بيانات تعريف التحديث أكبر من الحد المسموح.");

        LocalUpdateManifest manifest;
        using (var manifestStream = manifestEntry.Open())
        {
            manifest = JsonSerializer.Deserialize<LocalUpdateManifest>(manifestStream, JsonOptions)
                       ?? throw new InvalidDataException("تعذر قراءة بيانات تعريف التحديث.");
        }

        if (!manifest.ProductId.Equals(AppIdentity.ProductId, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("هذه الحزمة مخصصة لبرنامج آخر.");

        if (!Version.TryParse(manifest.Version, out var packageVersion))
            throw new InvalidDataException("رقم إصدار الحزمة غير صالح.");

        // Versions compare component by component, so 1.10 counts as newer than 1.9; an equal
        // version is rejected as well.
        if (requireNewerVersion && packageVersion <= currentVersion)
            throw new InvalidDataException($"إصدار الحزمة {packageVersion} ليس أحدث من الإصدار المثبت {currentVersion}.");

        // The manifest must list between 1 and 5000 files.
        if (manifest.Files.Count > 5000 || manifest.Files.Count == 0)
            throw new InvalidDataException("قائمة ملفات التحديث فارغة أو تتجاوز الحد المسموح.");

        // Keys are normalized paths compared case-insensitively, so "Bin/App.dll" and
        // "bin\app.dll" collide as duplicates. Each value keeps the original manifest entry next
        // to its normalized path for the extraction loop.
        var normalizedFiles = new Dictionary<string, (LocalUpdateFile File, string Relative)>(StringComparer.OrdinalIgnoreCase);
        long declaredBytes = 0;
        foreach (var file in manifest.Files)
        {
            var relative = NormalizeRelativePath(file.RelativePath);
            if (!normalizedFiles.TryAdd(relative, (file, relative)))
                throw new InvalidDataException("ملف مكرر في الحزمة: " + file.RelativePath);

            if (file.Length < 0)
                throw new InvalidDataException("حجم ملف غير صالح: " + file.RelativePath);

            // A SHA-256 digest is 32 bytes, so exactly 64 hex characters are required; letter case
            // is not enforced because later comparisons ignore it.
            if (file.Sha256.Length != 64 || file.Sha256.Any(character => !Uri.IsHexDigit(character)))
                throw new InvalidDataException("بصمة SHA-256 غير صالحة: " + file.RelativePath);
            // checked makes a total that overflows long throw OverflowException instead of
            // wrapping to a negative sum that would slip under the size limit.
            declaredBytes = checked(declaredBytes + file.Length);
        }

        // The limit is 4 GiB, i.e. 4,294,967,296 bytes of declared uncompressed content.
        if (declaredBytes > 4L * 1024L * 1024L * 1024L)
            throw new InvalidDataException("حجم التحديث يتجاوز 4 جيجابايت.");

        // Entries ending in '/' are directory markers and are excluded. Equal counts plus the
        // per-file lookup below mean no payload file exists outside the manifest.
        var payloadEntries = archive.Entries
            .Where(entry => entry.FullName.StartsWith("payload/", StringComparison.OrdinalIgnoreCase) &&
                            !entry.FullName.EndsWith('/'))
            .ToList();

        if (payloadEntries.Count != normalizedFiles.Count)
            throw new InvalidDataException("عدد ملفات الحزمة لا يطابق بيانات التعريف.");

        var updatesRoot = Path.Combine(Path.GetFullPath(dataDirectory), "Updates", "Staged");
        Directory.CreateDirectory(updatesRoot);
        // Appending a GUID in "N" format (32 hex digits, no hyphens) to the version gives each
        // prepare call its own folder, so repeated attempts never collide.
        var stageDirectory = Path.Combine(updatesRoot, $"{packageVersion}-{Guid.NewGuid():N}");
        Directory.CreateDirectory(stageDirectory);

        try
        {
            foreach (var item in normalizedFiles.Values)
            {
                // Normalized paths use the OS separator, so they are converted back to '/' to
                // match zip names; "bin\app.dll" becomes "payload/bin/app.dll".
                var zipPath = "payload/" + item.Relative.Replace(Path.DirectorySeparatorChar, '/');
                var entry = payloadEntries.FirstOrDefault(candidate =>
                    candidate.FullName.Equals(zipPath, StringComparison.OrdinalIgnoreCase))
                    ?? throw new InvalidDataException("الملف غير موجود داخل الحزمة: " + item.File.RelativePath);

                // entry.Length is the uncompressed size recorded in the zip, compared before
                // extraction so a mismatched file is never written.
                if (entry.Length != item.File.Length)
                    throw new InvalidDataException("حجم الملف لا يطابق بيانات الحزمة: " + item.File.RelativePath);

                // SafeTarget resolves the full path and rejects any result outside the stage
                // directory.
                var target = SafeTarget(stageDirectory, item.Relative);
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                // FileMode.CreateNew throws if the file already exists; duplicates were rejected
                // above and the stage folder is new.
                using (var source = entry.Open())
                using (var destination = new FileStream(target, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                    source.CopyTo(destination);

                // Hashing the written file rather than the zip stream checks what actually landed
                // on disk. Convert.ToHexString yields uppercase, hence the case-insensitive
                // comparison.
                using var verificationStream = File.OpenRead(target);
                var hash = Convert.ToHexString(SHA256.HashData(verificationStream));
                if (!hash.Equals(item.File.Sha256, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException("فشل فحص سلامة الملف: " + item.File.RelativePath);
            }

            return new PreparedLocalUpdate(
                Path.GetFullPath(packagePath),
                stageDirectory,
                manifest,
                packageVersion,
                declaredBytes);
        }
        catch
        {
            // Removes the partially filled stage so failed attempts leave nothing behind; throw;
            // then rethrows the original exception with its stack trace.
            if (Directory.Exists(stageDirectory))
                Directory.Delete(stageDirectory, true);
            throw;
        }
    }

    /// <summary>
    /// Only builds and saves the script and returns its path; nothing is executed here. The two
    /// flags decide whether restart and failure-dialog lines are emitted at all.
    /// </summary>
    public static string CreateInstallerScript(
        PreparedLocalUpdate update,
        string dataDirectory,
        string targetDirectory,
        string executablePath,
        bool restartApplication = true,
        bool showFailureDialog = true)
    {
        // Produces a PowerShell single-quoted literal with embedded quotes doubled, so O'Neil
        // becomes 'O''Neil' and any $ or backtick inside stays literal text.
        static string Ps(string value) => "'" + value.Replace("'", "''") + "'";

        var target = Path.GetFullPath(targetDirectory);
        var executableName = Path.GetFileName(executablePath);
        if (string.IsNullOrWhiteSpace(executableName))
            throw new InvalidOperationException("تعذر تحديد ملف تشغيل البرنامج.");

        var scriptDirectory = Path.Combine(Path.GetFullPath(dataDirectory), "Updates", "Scripts");
        // Each run gets its own rollback folder named from the version and a local timestamp in
        // yyyyMMdd-HHmmss form, so earlier backups are not overwritten.
        var rollbackDirectory = Path.Combine(Path.GetFullPath(dataDirectory), "Updates", "Rollback",
            $"{update.Version}-{DateTime.Now:yyyyMMdd-HHmmss}");
        var logPath = Path.Combine(Path.GetFullPath(dataDirectory), "Updates", "update-history.log");
        Directory.CreateDirectory(scriptDirectory);
        var scriptPath = Path.Combine(scriptDirectory, $"apply-{Guid.NewGuid():N}.ps1");
        var builder = new StringBuilder();
        // Normalizing the same way as PreparePackage yields the OS-separator paths used when
        // staging, so Join-Path on $stage finds the extracted files.
        var relativeFiles = update.Manifest.Files.Select(file => NormalizeRelativePath(file.RelativePath)).ToList();

        // The parent process ID is supplied on the command line by LaunchInstaller.
        builder.AppendLine("param([int]$ParentProcessId)");
        // Stop turns non-terminating cmdlet errors, such as a failed Copy-Item, into exceptions
        // that reach the catch block and trigger rollback.
        builder.AppendLine("$ErrorActionPreference = 'Stop'");
        builder.AppendLine($"$stage = {Ps(Path.GetFullPath(update.StageDirectory))}");
        builder.AppendLine($"$target = {Ps(target)}");
        builder.AppendLine($"$rollback = {Ps(rollbackDirectory)}");
        builder.AppendLine($"$log = {Ps(logPath)}");
        builder.AppendLine($"$exeName = {Ps(executableName)}");
        builder.AppendLine($"$version = {Ps(update.Version.ToString())}");
        builder.AppendLine("$relativeFiles = @(");
        foreach (var relative in relativeFiles) builder.AppendLine($"    {Ps(relative)}");
        builder.AppendLine(")");
        builder.AppendLine("$expectedHashes = @{");
        foreach (var file in update.Manifest.Files)
        {
            var relative = NormalizeRelativePath(file.RelativePath);
            // Hashes are uppercased to match the form produced for $installedHash during
            // verification.
            builder.AppendLine($"    {Ps(relative)} = {Ps(file.Sha256.ToUpperInvariant())}");
        }
        builder.AppendLine("}");
        builder.AppendLine("$newFiles = New-Object System.Collections.Generic.List[string]");
        builder.AppendLine("try {");
        // Polls every 250 ms until the parent process is gone, so its executable and libraries are
        // no longer locked when overwritten.
        builder.AppendLine("    while (Get-Process -Id $ParentProcessId -ErrorAction SilentlyContinue) { Start-Sleep -Milliseconds 250 }");
        builder.AppendLine("    [IO.Directory]::CreateDirectory($target) | Out-Null");
        builder.AppendLine("    [IO.Directory]::CreateDirectory($rollback) | Out-Null");
        builder.AppendLine("    foreach ($relative in $relativeFiles) {");
        builder.AppendLine("        $sourceFile = Join-Path $stage $relative");
        builder.AppendLine("        $targetFile = Join-Path $target $relative");
        builder.AppendLine("        $rollbackFile = Join-Path $rollback $relative");
        builder.AppendLine("        [IO.Directory]::CreateDirectory([IO.Path]::GetDirectoryName($targetFile)) | Out-Null");
        // Existing files are copied to the rollback folder before being replaced; files that did
        // not exist are recorded in $newFiles so a rollback can delete them.
        builder.AppendLine("        if (Test-Path -LiteralPath $targetFile) {");
        builder.AppendLine("            [IO.Directory]::CreateDirectory([IO.Path]::GetDirectoryName($rollbackFile)) | Out-Null");
        builder.AppendLine("            Copy-Item -LiteralPath $targetFile -Destination $rollbackFile -Force");
        builder.AppendLine("        } else { $newFiles.Add($targetFile) }");
        builder.AppendLine("        Copy-Item -LiteralPath $sourceFile -Destination $targetFile -Force");
        // Each installed file is re-hashed right after copying, and a mismatch throws into the
        // catch block.
        builder.AppendLine("        $sha = [Security.Cryptography.SHA256]::Create()");
        builder.AppendLine("        $fileStream = [IO.File]::OpenRead($targetFile)");
        builder.AppendLine("        try { $hashBytes = $sha.ComputeHash($fileStream) } finally { $fileStream.Dispose(); $sha.Dispose() }");
        builder.AppendLine("        $installedHash = ([BitConverter]::ToString($hashBytes)).Replace('-', '').ToUpperInvariant()");
        builder.AppendLine("        if ($installedHash -ne $expectedHashes[$relative]) { throw ('فشل التحقق بعد نسخ الملف: ' + $relative) }");
        builder.AppendLine("    }");
        builder.AppendLine("    [IO.Directory]::CreateDirectory([IO.Path]::GetDirectoryName($log)) | Out-Null");
        builder.AppendLine("    Add-Content -LiteralPath $log -Value ((Get-Date).ToString('O') + ' OK ' + $version)");
        if (restartApplication)
            builder.AppendLine("    Start-Process -FilePath (Join-Path $target $exeName)");
        // Restores every backed-up file, deletes files this run added, appends a FAILED line with
        // the error message to the log, and exits with code 1.
        builder.AppendLine("} catch {");
        builder.AppendLine("    foreach ($relative in $relativeFiles) {");
        builder.AppendLine("        $rollbackFile = Join-Path $rollback $relative");
        builder.AppendLine("        $targetFile = Join-Path $target $relative");
        builder.AppendLine("        if (Test-Path -LiteralPath $rollbackFile) { Copy-Item -LiteralPath $rollbackFile -Destination $targetFile -Force }");
        builder.AppendLine("    }");
        builder.AppendLine("    foreach ($newFile in $newFiles) { if (Test-Path -LiteralPath $newFile) { Remove-Item -LiteralPath $newFile -Force } }");
        builder.AppendLine("    Add-Content -LiteralPath $log -Value ((Get-Date).ToString('O') + ' FAILED ' + $version + ' ' + $_.Exception.Message)");
        // After a rollback the executable is restarted only if it still exists in the target
        // directory.
        if (restartApplication)
            builder.AppendLine("    if (Test-Path -LiteralPath (Join-Path $target $exeName)) { Start-Process -FilePath (Join-Path $target $exeName) }");
        if (showFailureDialog)
        {
            builder.AppendLine("    Add-Type -AssemblyName PresentationFramework");
            builder.AppendLine("    [System.Windows.MessageBox]::Show('فشل تثبيت التحديث، وتمت استعادة الملفات السابقة. راجع سجل التحديث.', 'التحديث المحلي') | Out-Null");
        }
        builder.AppendLine("    exit 1");
        builder.AppendLine("} finally {");
        // Removal of the stage directory runs in the finally block with errors suppressed, so a
        // locked file does not change the script's outcome.
        builder.AppendLine("    if (Test-Path -LiteralPath $stage) { Remove-Item -LiteralPath $stage -Recurse -Force -ErrorAction SilentlyContinue }");
        builder.AppendLine("}");

        // The UTF-8 byte order mark lets Windows PowerShell read the Arabic strings as UTF-8
        // instead of the ANSI code page.
        File.WriteAllText(scriptPath, builder.ToString(), new UTF8Encoding(true));
        return scriptPath;
    }

    /// <summary>
    /// Uses the default flags, so the script restarts the application and shows a dialog on
    /// failure. The script waits for this process to exit, so the caller must terminate for
    /// installation to proceed.
    /// </summary>
    public static void LaunchInstaller(
        PreparedLocalUpdate update,
        string dataDirectory,
        string targetDirectory,
        string executablePath)
    {
        var scriptPath = CreateInstallerScript(update, dataDirectory, targetDirectory, executablePath);
        var startInfo = new ProcessStartInfo
        {
            FileName = "powershell.exe",
            Arguments = $"-NoProfile -ExecutionPolicy Bypass -File \"{scriptPath}\" -ParentProcessId {Environment.ProcessId}",
            UseShellExecute = true,
            WorkingDirectory = targetDirectory
        };
        // The "runas" verb, which works with UseShellExecute, requests elevation only when the
        // write probe on the target directory fails.
        if (!CanWriteDirectory(targetDirectory)) startInfo.Verb = "runas";

        // Process.Start returns null when no new process was started.
        if (Process.Start(startInfo) is null)
            throw new InvalidOperationException("تعذر تشغيل مثبت التحديث المحلي.");
    }

    /// <summary>
    /// Deletes the stage of an update that will not be installed; a null update or a missing
    /// directory is a no-op and deletion errors are swallowed.
    /// </summary>
    public static void Cleanup(PreparedLocalUpdate update)
    {
        if (update is null || !Directory.Exists(update.StageDirectory)) return;
        try { Directory.Delete(update.StageDirectory, true); }
        catch { }
    }

    /// <summary>
    /// Creates a uniquely named probe file with DeleteOnClose and reports true only if creation
    /// succeeded and the file is gone after disposal; any exception, such as access denied, yields
    /// false.
    /// </summary>
    static bool CanWriteDirectory(string directory)
    {
        try
        {
            var probe = Path.Combine(Path.GetFullPath(directory), $".update-write-{Guid.NewGuid():N}.tmp");
            using (File.Create(probe, 1, FileOptions.DeleteOnClose)) { }
            return !File.Exists(probe);
        }
        catch { return false; }
    }

    /// <summary>
    /// Accepts both slash styles, trims outer slashes, rejects rooted paths, colons (drive letters,
    /// alternate streams), "." and ".." segments and invalid characters, then rejoins with the OS
    /// separator: "/bin\sub//app.dll" becomes "bin\sub\app.dll" on Windows.
    /// </summary>
    static string NormalizeRelativePath(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
            throw new InvalidDataException("مسار ملف فارغ داخل الحزمة.");

        var normalized = value.Replace('\\', '/').Trim('/');
        if (Path.IsPathRooted(normalized) || normalized.Contains(':'))
            throw new InvalidDataException("مسار غير مسموح داخل الحزمة: " + value);

        var parts = normalized.Split('/', StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length == 0 || parts.Any(part => part is "." or ".." || part.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0))
            throw new InvalidDataException("مسار غير مسموح داخل الحزمة: " + value);

        return Path.Combine(parts);
    }

    /// <summary>
    /// The trailing separator keeps a sibling such as "C:\stage2\x" from passing a prefix check
    /// meant for "C:\stage".
    /// </summary>
    static string SafeTarget(string root, string relative)
    {
        var normalizedRoot = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        var target = Path.GetFullPath(Path.Combine(normalizedRoot, relative));
        if (!target.StartsWith(normalizedRoot, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("اكتُشف مسار يحاول الخروج من مجلد التحديث.");
        return target;
    }
}
