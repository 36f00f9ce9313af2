/*
 * Decides whether an iPhone can be used over USB and turns the answer into a connection state with
 * a Vietnamese message for the user. CheckAsync first locates the libimobiledevice helpers and
 * stops with ToolsMissing if the AFC client path is absent. It then probes the device with those
 * tools. A probe that fails with an I/O, invalid-operation or timeout error leads to a check of
 * the Windows USB driver stack report, which separates a missing driver from an absent phone. The
 * internal constructor accepts replacements for the locator, the probe and the stack detector.
 */
using SELVEZO.iPhoneTransfer.Device;

namespace SELVEZO.iPhoneTransfer.App.Services;

public sealed record IPhoneConnection(IPhoneConnectionState State, string? Udid, string? DeviceName,
                                      string? AfcClientPath, string Message)
{
    public bool Ready => State == IPhoneConnectionState.Ready;
}

public sealed class IPhoneConnectionCheck
{
    public const string NoDriverMessage =
        "Không thấy iPhone. Máy tính cần trình điều khiển USB “Apple Mobile Device Support” của Apple để nhận iPhone qua cáp (Apple chỉ phát hành driver này kèm ứng dụng Apple Devices hoặc iTunes; SELVEZO không được phép đóng gói lại). Đây chỉ là driver kết nối USB — việc chép nhạc vào VLC không dùng ứng dụng nhạc nào của Apple.";

    private readonly Func<LibimobiledeviceTools> _locate;
    private readonly IIPhoneDeviceProbe _probe;
    private readonly Func<AppleWindowsDeviceStackReport> _usbStack;

    /// <summary>
    /// Default wiring: the real tool locator, a probe driven by a read-only process runner, and a
    /// stack detector built with a null argument.
    /// </summary>
    public IPhoneConnectionCheck()
        : this(() => new LibimobiledeviceLocator().Locate(),
               new LibimobiledeviceDeviceProbe(new ReadOnlyProcessRunner()),
               () => new AppleWindowsDeviceStackDetector(null).Detect())
    { }

    internal IPhoneConnectionCheck(Func<LibimobiledeviceTools> locate, IIPhoneDeviceProbe probe,
                                   Func<AppleWindowsDeviceStackReport> usbStack)
    { _locate = locate; _probe = probe; _usbStack = usbStack; }

    public async Task<IPhoneConnection> CheckAsync(CancellationToken ct)
    {
        // Missing tools return before any probe is made. That result carries empty strings rather
        // than nulls for the device name and client path.
        var tools = _locate();
        if (!tools.Available || string.IsNullOrWhiteSpace(tools.AfcClientPath))
            return new IPhoneConnection(IPhoneConnectionState.ToolsMissing, null, "", "",
                $"Thiếu thành phần kết nối iPhone trong thư mục cài đặt ({tools.Diagnostic}). Hãy cài lại SELVEZO Transfer for iPhone.");
        try
        {
            var device = await _probe.ProbeAsync(tools, ct);
            // The device answered but pairing is not validated, so the result is NotTrusted and
            // still keeps its UDID and name.
            if (!device.PairingValidated)
                return new IPhoneConnection(IPhoneConnectionState.NotTrusted, device.Udid, device.Name,
                    tools.AfcClientPath, $"{device.Name} chưa tin cậy máy tính này. Mở khóa iPhone, bấm “Tin cậy” và nhập mật mã khi được hỏi, rồi thử lại.");
            return new IPhoneConnection(IPhoneConnectionState.Ready, device.Udid, device.Name,
                tools.AfcClientPath, $"Đã kết nối {device.Name}.");
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex) when (ex is IOException or InvalidOperationException or TimeoutException)
        {
            // Cancellation is rethrown above and exceptions outside the three listed types
            // propagate. Only a NotFound stack report gives NoUsbDriver; any other stack state is
            // reported as a plain NotFound.
            return _usbStack().State == AppleWindowsStackState.NotFound
                ? new IPhoneConnection(IPhoneConnectionState.NoUsbDriver, null, "", tools.AfcClientPath, NoDriverMessage)
                : new IPhoneConnection(IPhoneConnectionState.NotFound, null, "", tools.AfcClientPath,
                    "Không thấy iPhone. Cắm cáp USB, mở khóa iPhone và bấm “Tin cậy” nếu được hỏi, rồi thử lại.");
        }
    }
}
