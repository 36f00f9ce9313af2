/*
 * Exercises TransferWorker end to end with a FolderSource device, the ffmpeg conversion service
 * and the SQLite import history, then TransferService's queue on top of that worker. Each test
 * instance gets fresh in and out folders and a device id containing a new GUID, so history rows
 * written under other ids never match GetForDeviceAsync. Run swallows exceptions from
 * ExecuteAsync, so tests assert on the job's State, Status, Error and OutputPath; tests that check
 * the thrown exception call ExecuteAsync directly. Tests swap FolderSource.Copy, the conversion
 * service or the conflict prompt to force failures, short copies and hangs.
 */
using SELVEZO.iPhoneTransfer.Conversion;
using SELVEZO.iPhoneTransfer.Core;
using SELVEZO.iPhoneTransfer.Persistence;
using SELVEZO.iPhoneTransfer.Transfer;

namespace SELVEZO.iPhoneTransfer.Tests;

public class TransferTests
{
    private readonly string _in = TestEnvironment.NewFolder("in");
    private readonly string _out = TestEnvironment.NewFolder("out");
    private readonly string _device = "dev-" + Guid.NewGuid().ToString("N");
    private readonly FolderSource _source = new();
    private readonly TransferWorker _worker;

    /// <summary>
    /// The worker gets this test's FolderSource, so setting _source.Copy changes every later copy
    /// in the test.
    /// </summary>
    public TransferTests()
        => _worker = new TransferWorker(_source, new FfmpegConversionService(new FfmpegLocator()), new SqliteImportHistoryRepository());

    /// <summary>
    /// Wraps a request that targets _out in a job with a fresh id. The job carries its own
    /// cancellation source, which the cancel tests use.
    /// </summary>
    private TransferJob Job(MediaItem item, ConversionProfile profile, ConflictPolicy policy = ConflictPolicy.KeepBoth)
        => new(Guid.NewGuid(), new TransferRequest(_device, item, _out, profile, policy));

    private async Task<TransferJob> Run(MediaItem item, ConversionProfile profile, ConflictPolicy policy = ConflictPolicy.KeepBoth)
    {
        var job = Job(item, profile, policy);
        // Failures are left to show in the job, so callers read its state rather than the
        // exception.
        try { await _worker.ExecuteAsync(job, default); } catch { }
        return job;
    }

    private string Text(string name, string content)
    {
        var path = Path.Combine(_in, name);
        File.WriteAllText(path, content);
        return path;
    }

    [Fact]
    public async Task ConflictPoliciesSkipReplaceAndKeepBoth()
    {
        // a.txt already exists in _out holding old, and the incoming a.txt holds new, so each
        // policy meets the same conflict.
        var existing = Path.Combine(_out, "a.txt");
        File.WriteAllText(existing, "old");
        var source = Text("a.txt", "new");

        // Skip sets its own status and leaves old untouched.
        Assert.Equal("Đã bỏ qua file trùng", (await Run(FolderSource.Item(source, MediaKind.Photo), ConversionProfile.KeepOriginal, ConflictPolicy.Skip)).Status);
        Assert.Equal("old", File.ReadAllText(existing));
        // KeepBoth writes beside the existing file under the first free numbered name.
        var kept = await Run(FolderSource.Item(source, MediaKind.Photo), ConversionProfile.KeepOriginal, ConflictPolicy.KeepBoth);
        Assert.Equal(Path.Combine(_out, "a (2).txt"), kept.OutputPath);
        await Run(FolderSource.Item(source, MediaKind.Photo), ConversionProfile.KeepOriginal, ConflictPolicy.Replace);
        Assert.Equal("new", File.ReadAllText(existing));
        // Two files remain: Replace overwrote a.txt in place rather than adding a third file, and
        // no partial file is left behind.
        Assert.Equal(2, Directory.GetFiles(_out).Length);
    }

    [Fact]
    public async Task AskRemembersApplyToAllUntilReset()
    {
        // Both names already exist in _out, so both incoming files conflict.
        File.WriteAllText(Path.Combine(_out, "a.txt"), "old");
        File.WriteAllText(Path.Combine(_out, "b.txt"), "old");
        // Skip with the apply-to-all flag set is asked once and then reused for later conflicts on
        // this worker.
        var prompt = new CountingPrompt(new ConflictAnswer(ConflictPolicy.Skip, true));
        _worker.ConflictPrompt = prompt;

        await Run(FolderSource.Item(Text("a.txt", "new"), MediaKind.Photo), ConversionProfile.KeepOriginal, ConflictPolicy.Ask);
        await Run(FolderSource.Item(Text("b.txt", "new"), MediaKind.Photo), ConversionProfile.KeepOriginal, ConflictPolicy.Ask);
        // The second conflict was resolved without asking.
        Assert.Equal(1, prompt.Count);
        // The question offers the numbered KeepBoth path even though the answer was Skip, which
        // writes nothing there.
        Assert.Equal(Path.Combine(_out, "a (2).txt"), prompt.Last!.KeepBothPath);

        // The reset drops the remembered answer, so b.txt prompts again. Replace without
        // apply-to-all affects only this file.
        _worker.ResetConflictAnswers();
        prompt.Answer = new ConflictAnswer(ConflictPolicy.Replace, false);
        // Reuses the b.txt that the earlier step wrote to _in with new.
        await Run(FolderSource.Item(Path.Combine(_in, "b.txt"), MediaKind.Photo), ConversionProfile.KeepOriginal, ConflictPolicy.Ask);
        Assert.Equal(2, prompt.Count);
        // a.txt still holds old from the remembered Skip.
        Assert.Equal("old", File.ReadAllText(Path.Combine(_out, "a.txt")));
        Assert.Equal("new", File.ReadAllText(Path.Combine(_out, "b.txt")));
    }

    [Fact]
    public async Task LivePhotoExportsItsVideoBesideThePhotoAndAFailedVideoOnlyWarns()
    {
        // Passing the MOV as the companion of the JPG makes one Live Photo item.
        var movie = TestMedia.Video(_in, "IMG_0002.MOV");
        var live = FolderSource.Item(TestMedia.Jpeg(_in, "IMG_0002.JPG"), MediaKind.LivePhoto, movie);
        // With the Jpeg profile, the photo comes out as IMG_0002.jpg with a lower-case extension.
        // The companion comes out as IMG_0002.mp4 with h264 and AAC, named after the photo.
        var job = await Run(live, ConversionProfile.Jpeg);
        Assert.Equal("Hoàn tất", job.Status);
        Assert.Equal("mjpeg", TestMedia.Codecs(Path.Combine(_out, "IMG_0002.jpg")));
        Assert.Equal("h264,aac", TestMedia.Codecs(Path.Combine(_out, "IMG_0002.mp4")));

        // Skipped in another folder beside an unrelated photo of that name: no video is added there.
        var other = TestEnvironment.NewFolder("other");
        // Under Skip the unrelated IMG_0002.jpg is kept, and the test expects no IMG_0002.mp4
        // beside it, since the photo it belongs to was not written.
        File.WriteAllText(Path.Combine(other, "IMG_0002.jpg"), "unrelated");
        await _worker.ExecuteAsync(new TransferJob(Guid.NewGuid(), new TransferRequest(_device, live, other, ConversionProfile.Jpeg, ConflictPolicy.Skip)), default);
        Assert.Equal(["IMG_0002.jpg"], Directory.GetFiles(other).Select(Path.GetFileName));

        // Any copy of kind Video throws, so the companion fails while the photo copies. The test
        // relies on the companion being copied as a Video item.
        _source.Copy = (item, stream, ct) => item.Kind == MediaKind.Video ? throw new IOException("gone") : File.OpenRead(item.SourceObjectId!).CopyToAsync(stream, ct);
        var photo = TestMedia.Jpeg(_in, "IMG_0003.JPG");
        job = await Run(FolderSource.Item(photo, MediaKind.LivePhoto, movie), ConversionProfile.KeepOriginal);
        // A missing companion video still completes the job, with a longer status and the
        // exception message in Error.
        Assert.Equal(TransferState.Completed, job.State);
        Assert.Equal("Hoàn tất • Thiếu video Live Photo", job.Status);
        Assert.Contains("gone", job.Error);
        // IMG_0003 gets no video and the earlier outputs are untouched; under KeepOriginal the
        // photo keeps its .JPG name.
        Assert.Equal(["IMG_0002.jpg", "IMG_0002.mp4", "IMG_0003.JPG"], Directory.GetFiles(_out).Select(Path.GetFileName).Order());
    }

    [Fact]
    public async Task FailedVideoConversionKeepsTheOriginal()
    {
        // The text body makes ffmpeg fail, so the job falls back to the original. It completes
        // with OutputPath clip.mov, and history records KeepOriginal as the export format.
        var job = await Run(FolderSource.Item(Text("clip.mov", "not a video"), MediaKind.Video), ConversionProfile.Mp4Smaller);
        Assert.Equal(TransferState.Completed, job.State);
        Assert.Equal("Hoàn tất • Đã giữ bản gốc", job.Status);
        Assert.Equal(Path.Combine(_out, "clip.mov"), job.OutputPath);
        Assert.Equal("KeepOriginal", Assert.Single(await new SqliteImportHistoryRepository().GetForDeviceAsync(_device)).ExportFormat);

        // Under Skip the original is kept under the converted name.
        job = await Run(FolderSource.Item(Text("skip.mov", "not a video"), MediaKind.Video), ConversionProfile.Mp4Smaller, ConflictPolicy.Skip);
        // skip.mov is saved as skip.mp4 holding the original bytes.
        Assert.Equal((TransferState.Completed, "not a video"), (job.State, File.ReadAllText(Path.Combine(_out, "skip.mp4"))));

        // A short fallback copy fails the job and leaves no partial file.
        var calls = 0;
        // The first copy supplies the conversion input in full. The second copy, made for the
        // fallback, writes only 3 bytes, and the job must fail. Counting the calls shows the
        // worker copies from the device twice on this path.
        _source.Copy = (item, stream, ct) => ++calls == 1 ? File.OpenRead(item.SourceObjectId!).CopyToAsync(stream, ct) : stream.WriteAsync(new byte[3], ct).AsTask();
        Assert.Equal(TransferState.Failed, (await Run(FolderSource.Item(Text("short.mov", "not a video"), MediaKind.Video), ConversionProfile.Mp4Smaller)).State);
        // Neither the conversion nor the failed fallback may leave a .partial file behind.
        Assert.DoesNotContain(Directory.GetFiles(_out), f => f.Contains(".partial"));
    }

    [Fact]
    public async Task CancellingALivePhotoVideoConversionIsReportedAsCancelled()
    {
        // A conversion that copies the photo but hangs on the video, on its own worker with the
        // same source.
        var conversion = new HangingVideoConversion();
        var worker = new TransferWorker(_source, conversion, new SqliteImportHistoryRepository());
        var job = Job(FolderSource.Item(Text("IMG_1.JPG", "photo"), MediaKind.LivePhoto, Text("IMG_1.MOV", "movie")), ConversionProfile.Jpeg);
        // Passing the job's own token lets Cancel reach the worker.
        var run = worker.ExecuteAsync(job, job.Cancellation.Token);
        // Cancels only once the video conversion is running, after the photo is done.
        await TestMedia.Until(() => conversion.Converting);
        job.Cancellation.Cancel();
        // Unlike cancelling a plain copy below, awaiting this does not throw. The cancelled
        // companion is reported in Error with a trailing newline.
        await run;
        Assert.Equal("Đã hủy phần video của Live Photo.\n", job.Error);
    }

    [Fact]
    public async Task ShortCopyFailsAndCancellationRemovesThePartialFile()
    {
        // Writes 3 of the 10 bytes and returns normally. The job must fail and leave nothing in
        // _out.
        _source.Copy = (_, stream, ct) => stream.WriteAsync(new byte[3], ct).AsTask();
        var job = await Run(FolderSource.Item(Text("short.txt", "0123456789"), MediaKind.Photo), ConversionProfile.KeepOriginal);
        Assert.Equal(TransferState.Failed, job.State);
        Assert.Empty(Directory.GetFiles(_out));

        // Writes and flushes 3 bytes, then waits until cancelled, so the copy stays in progress.
        _source.Copy = async (_, stream, ct) => { await stream.WriteAsync(new byte[3], ct); await stream.FlushAsync(ct); await Task.Delay(Timeout.Infinite, ct); };
        job = Job(FolderSource.Item(Text("slow.txt", "0123456789"), MediaKind.Photo), ConversionProfile.KeepOriginal);
        var run = _worker.ExecuteAsync(job, job.Cancellation.Token);
        // The copy goes to name.partial.ext. The test waits for that file before cancelling, so
        // removal of a real partial file is checked.
        await TestMedia.Until(() => File.Exists(Path.Combine(_out, "slow.partial.txt")));
        job.Cancellation.Cancel();
        // Here cancellation surfaces as an OperationCanceledException, the state becomes
        // Cancelled, and the partial file is removed.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => run);
        Assert.Equal(TransferState.Cancelled, job.State);
        Assert.Empty(Directory.GetFiles(_out));
    }

    [Fact]
    public async Task QueuePausesResumesAndCancels()
    {
        using var service = new TransferService(_worker);
        // Paused before anything is enqueued, so neither job starts.
        service.Pause();
        var first = await service.EnqueueAsync(new TransferRequest(_device, FolderSource.Item(Text("1.txt", "1"), MediaKind.Photo), _out, ConversionProfile.KeepOriginal, ConflictPolicy.Ask));
        var second = await service.EnqueueAsync(new TransferRequest(_device, FolderSource.Item(Text("2.txt", "2"), MediaKind.Photo), _out, ConversionProfile.KeepOriginal, ConflictPolicy.Ask));
        // Gives the queue time to start a job, in case pausing did not hold it back.
        await Task.Delay(200);
        Assert.Equal(TransferState.Paused, first.State);
        // Cancelling a job that has not started marks it Cancelled at once.
        service.Cancel(second.Id);
        Assert.Equal(TransferState.Cancelled, second.State);
        service.Resume();
        await TestMedia.Until(() => first.State == TransferState.Completed);
        // After Resume only the first job runs; the cancelled one never writes 2.txt.
        Assert.Equal(["1.txt"], Directory.GetFiles(_out).Select(Path.GetFileName));

        // From here on, every copy waits on its token, so the running job stays in Copying until
        // it is cancelled.
        _source.Copy = (_, _, ct) => Task.Delay(Timeout.Infinite, ct);
        var running = await service.EnqueueAsync(new TransferRequest(_device, FolderSource.Item(Text("3.txt", "3"), MediaKind.Photo), _out, ConversionProfile.KeepOriginal, ConflictPolicy.Ask));
        var queued = await service.EnqueueAsync(new TransferRequest(_device, FolderSource.Item(Text("4.txt", "4"), MediaKind.Photo), _out, ConversionProfile.KeepOriginal, ConflictPolicy.Ask));
        await TestMedia.Until(() => running.State == TransferState.Copying);
        // CancelAll must reach both the running job and the one still queued.
        service.CancelAll();
        await TestMedia.Until(() => running.State == TransferState.Cancelled && queued.State == TransferState.Cancelled);
    }

    /// <summary>Copies photos as they are; a video conversion runs until it is cancelled.</summary>
    private sealed class HangingVideoConversion : IConversionService
    {
        /// <summary>
        /// Set when a non-Jpeg conversion starts, which here is the video. The photo, under Jpeg,
        /// is copied without setting it.
        /// </summary>
        public bool Converting { get; private set; }
        public bool IsAvailable => true;
        /// <summary>
        /// The worker is expected to call only the request overload; this one throws.
        /// </summary>
        public Task ConvertAsync(string sourcePath, string destinationPath, ConversionProfile profile, int jpegQuality, bool preferHardware, IProgress<double>? progress, CancellationToken ct) => throw new NotSupportedException();

        public async Task ConvertAsync(ConversionRequest request, CancellationToken ct)
        {
            // For the Jpeg profile, a plain file copy replaces the conversion.
            if (request.Profile == ConversionProfile.Jpeg) { File.Copy(request.SourcePath, request.DestinationPath); return; }
            Converting = true;
            // Any other profile, here the video's, waits until the token is cancelled.
            await Task.Delay(Timeout.Infinite, ct);
        }
    }

    /// <summary>
    /// Answers every question with the current Answer, which a test may swap, and records how often
    /// it was asked and the latest question.
    /// </summary>
    private sealed class CountingPrompt(ConflictAnswer answer) : IConflictPrompt
    {
        public ConflictAnswer Answer { get; set; } = answer;
        public int Count { get; private set; }
        public ConflictQuestion? Last { get; private set; }

        public Task<ConflictAnswer> AskAsync(ConflictQuestion question, CancellationToken ct)
        {
            Count++;
            Last = question;
            return Task.FromResult(Answer);
        }
    }
}
