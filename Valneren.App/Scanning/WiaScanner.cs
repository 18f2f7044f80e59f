/*
 * Scans paper through Windows Image Acquisition by late-bound COM calls and returns the picture as
 * bytes. Every public call runs its work on a fresh STA thread and hands back a task. ScanOnce
 * connects to the device by ID and sets resolution, colour intent and an A4 window on its first
 * item. It then transfers the image as PNG, or as BMP if the driver refuses PNG. COM failures are
 * wrapped in ScannerException with a readable message, and ScanAsync retries only when the device
 * is busy.
 */
using System.IO;
using System.Runtime.InteropServices;

namespace Valneren.App.Scanning;

/// <summary>
/// Сканирование через WIA Automation (ProgID «WIA.DeviceManager»).
/// </summary>
/// <remarks>
/// Обращение идёт через позднее связывание (dynamic): сборка не ссылается на
/// библиотеку типов WIA, и компилятор не проверяет имена её участников. Они
/// обязаны совпадать с тем, что объявляет WIA Automation.
/// </remarks>
public static class WiaScanner
{
    /// <summary>WIA.CommonFormatID: PNG.</summary>
    private const string FormatPng = "{B96B3CAF-0728-11D3-9D7B-0000F81EF32E}";

    /// <summary>WIA.CommonFormatID: BMP.</summary>
    private const string FormatBmp = "{B96B3CAB-0728-11D3-9D7B-0000F81EF32E}";

    /// <summary>
    /// Идентификаторы свойств WIA: имя устройства и свойства WIA_IPS_*, которые
    /// задаются у источника сканирования.
    /// </summary>
    private const int DeviceName = 7;
    private const int CurrentIntent = 6146;
    private const int HorizontalResolution = 6147;
    private const int VerticalResolution = 6148;
    private const int HorizontalStart = 6149;
    private const int VerticalStart = 6150;
    private const int HorizontalExtent = 6151;
    private const int VerticalExtent = 6152;

    /// <summary>
    /// ListAsync skips every device info whose Type is any other value, so only these devices reach
    /// the list.
    /// </summary>
    private const int ScannerDeviceType = 1;

    /// <summary>Список подключённых сканеров.</summary>
    public static Task<IReadOnlyList<ScannerInfo>> ListAsync()
    {
        // The enumeration runs on the STA thread from RunSta, and any exception it throws faults
        // the returned task instead of reaching the caller directly.
        return RunSta<IReadOnlyList<ScannerInfo>>(() =>
        {
            var scanners = new List<ScannerInfo>();
            dynamic manager = CreateManager();

            foreach (var info in manager.DeviceInfos)
            {
                if ((int)info.Type != ScannerDeviceType) continue;

                string id = (string)info.DeviceID;
                // If the name property is missing or its value is not a string, the device ID is
                // used as the label, so every entry still has a name.
                string name = ReadString((object)info.Properties, DeviceName) ?? id;
                scanners.Add(new ScannerInfo(id, name));
            }

            return scanners;
        });
    }

    /// <summary>
    /// Returns the bytes of one scanned page from the device whose ID came from ListAsync. All
    /// attempts run on one STA thread, so the waits block that thread and not the caller.
    /// </summary>
    public static Task<byte[]> ScanAsync(string deviceId, int dpi, ScanColor color)
    {
        return RunSta(() =>
        {
            // With four attempts the waits after failures one to three are 2, 4 and 6 seconds, 12
            // seconds in all. A fourth busy failure fails the filter and reaches the caller.
            const int Attempts = 4;

            // Повторяем только занятость устройства: её снимает сам сервис, и через
            // секунду-другую скан проходит. Остальные ошибки — бумага, не найденный
            // сканер — повтором не исправишь, их показываем сразу.
            for (var attempt = 1; ; attempt++)
            {
                try
                {
                    return ScanOnce(deviceId, dpi, color);
                }
                catch (ScannerException ex) when (ex.InnerException is COMException com
                                                  && IsBusy(com) && attempt < Attempts)
                {
                    Thread.Sleep(2000 * attempt);
                }
            }
        });
    }

    /// <summary>
    /// Одна попытка сканирования: подключение к устройству, настройка первого
    /// источника и передача изображения в PNG, а при неудаче — в BMP. Диалог
    /// драйвера не показывается.
    /// </summary>
    private static byte[] ScanOnce(string deviceId, int dpi, ScanColor color)
    {
        // These three references are kept outside the try block so that finally can release
        // whatever was created, even when a later step throws.
        object? manager = null;
        object? device = null;
        object? root = null;
        try
        {
            dynamic deviceManager = CreateManager();
            manager = deviceManager;

            dynamic? connection = null;
            // The ID is compared exactly, and only the first match is connected.
            foreach (var info in deviceManager.DeviceInfos)
            {
                if ((string)info.DeviceID == deviceId)
                {
                    connection = info.Connect();
                    device = connection;
                    break;
                }
            }

            // This ScannerException is not a COMException, so the catch below lets it pass
            // unchanged, and ScanAsync never retries it because it has no inner exception.
            if (connection is null)
                throw new ScannerException("Сканер не найден. Проверьте, что он включён и подключён, и нажмите «Обновить».");

            dynamic? source = null;
            // Only the first item of the device is used as the scan source; any further items are
            // ignored.
            foreach (var item in connection.Items)
            {
                root = source = item;
                break;
            }

            if (source is null)
                throw new ScannerException("У сканера нет источника для сканирования. Попробуйте выключить и включить его.");

            object properties = source.Properties;
            // The numeric value of the colour mode is written as is. Each TrySet leaves the
            // driver's own value if the property is missing or rejected.
            TrySet(properties, CurrentIntent, (int)color);
            TrySet(properties, HorizontalResolution, dpi);
            TrySet(properties, VerticalResolution, dpi);
            TrySet(properties, HorizontalStart, 0);
            TrySet(properties, VerticalStart, 0);

            // Окно сканирования — формат A4. Если драйвер объявляет верхнюю границу
            // диапазона, берём меньшее из неё и A4; если значение он не принимает,
            // остаётся его собственное.
            TrySetMax(properties, HorizontalExtent, (int)Math.Round(8.27 * dpi));  //  8,27" = 210 мм
            TrySetMax(properties, VerticalExtent, (int)Math.Round(11.69 * dpi));   // 11,69" = 297 мм

            object destination = source;
            // A null result means the PNG transfer failed with a non-device error, so the same
            // source is asked again for BMP.
            return Transfer(destination, FormatPng)
                   ?? Transfer(destination, FormatBmp)
                   ?? throw new ScannerException("Сканер не вернул изображение.");
        }
        catch (COMException ex)
        {
            // The original exception is kept as the inner exception because ScanAsync's retry
            // filter reads its HRESULT.
            throw new ScannerException(Describe(ex), ex);
        }
        finally
        {
            // Objects are released in the reverse order of their creation: item, device
            // connection, manager. Slots that stayed null are skipped.
            var disposable = new object?[] { root, device, manager };
            foreach (var d in disposable)
            {
                if (d is not null && Marshal.IsComObject(d))
                    Marshal.FinalReleaseComObject(d);
            }
        }
    }

    /// <summary>
    /// Занятость устройства проходит сама, поэтому при ней ждём и повторяем,
    /// а не заставляем пользователя нажимать «сканировать» ещё раз.
    /// </summary>
    private static bool IsBusy(COMException ex)
        => (uint)ex.HResult is 0x80210006u      // устройство занято
                            or 0x8021000Du;     // устройство занято другой программой

    /// <summary>
    /// Returns the image bytes, or null only when a PNG transfer fails with an error that
    /// IsDeviceProblem does not list. In every other failure the COMException propagates.
    /// </summary>
    private static byte[]? Transfer(object source, string format)
    {
        dynamic item = source;
        string? path = null;
        try
        {
            dynamic image = item.Transfer(format);
            string extension = ((string)image.FileExtension).TrimStart('.');
            // The image has to be saved to disk before it can be read as bytes. A GUID in the name
            // keeps parallel scans from sharing a file, and the extension comes from the image
            // itself.
            path = Path.Combine(Path.GetTempPath(), "valneren-scan-" + Guid.NewGuid().ToString("N") + "." + extension);
            image.SaveFile(path);
            return File.ReadAllBytes(path);
        }
        catch (COMException ex) when (format == FormatPng && !IsDeviceProblem(ex))
        {
            // Не каждый драйвер отдаёт PNG. Ошибки самого устройства (бумага,
            // сканер не отвечает) повтором BMP не исправишь.
            return null;
        }
        finally
        {
            // The temporary file is removed on success and on failure. An IOException while
            // deleting is swallowed so that it cannot hide the result or the original error.
            if (path is not null && File.Exists(path))
            {
                try { File.Delete(path); }
                catch (IOException) { }
            }
        }
    }

    private static object CreateManager()
    {
        // A missing ProgID becomes a readable ScannerException instead of a null type reaching
        // Activator.
        var type = Type.GetTypeFromProgID("WIA.DeviceManager")
                   ?? throw new ScannerException("На этом компьютере недоступна служба сканирования Windows (WIA).");
        return Activator.CreateInstance(type)!;
    }

    private static string? ReadString(object source, int id)
    {
        dynamic properties = source;
        // Properties are searched one by one by ID, and the first match decides the result.
        foreach (var property in properties)
        {
            if ((int)property.PropertyID == id)
                return property.Value as string;
        }

        return null;
    }

    private static void TrySet(object source, int id, int value)
    {
        dynamic properties = source;
        foreach (var property in properties)
        {
            if ((int)property.PropertyID != id) continue;

            // Only the first property with this ID is written. A rejected value is ignored, and
            // the method returns either way, so it never throws for unsupported settings.
            try { property.Value = value; }
            catch (COMException) { /* параметр не поддерживается этим драйвером */ }
            return;
        }
    }

    /// <remarks>
    /// Драйвер может отвергнуть значение (COMException), а граница диапазона
    /// может не читаться как целое число (RuntimeBinderException). Ловим оба вида ошибок.
    /// </remarks>
    private static void TrySetMax(object source, int id, int limit)
    {
        dynamic properties = source;
        foreach (var property in properties)
        {
            if ((int)property.PropertyID != id) continue;

            try
            {
                // Example: with SubTypeMax 2550 and a limit of 2481, the value becomes 2481. A
                // maximum of 0 or less is treated as no bound, so the A4 limit is written.
                int max = (int)property.SubTypeMax;
                property.Value = max > 0 ? Math.Min(max, limit) : limit;
            }
            catch (Exception ex) when (ex is COMException or Microsoft.CSharp.RuntimeBinder.RuntimeBinderException)
            {
                /* не принимает — остаётся то, что объявил драйвер */
            }
            return;
        }
    }

    /// <summary>
    /// Ошибки самого устройства: передача в другом формате их не исправит.
    /// </summary>
    private static bool IsDeviceProblem(COMException ex)
        => (uint)ex.HResult is 0x80210002u      // бумага замялась
                            or 0x80210003u      // в устройстве нет бумаги
                            or 0x80210005u      // устройство не подключено / не отвечает
                            or 0x80210006u      // устройство занято
                            or 0x8021000Du      // устройство занято другой программой
                            or 0x80210015u      // устройство не найдено
                            or 0x80210016u;     // открыта крышка

    /// <summary>
    /// Maps the device HRESULT to a message for the user. Unknown codes are shown as eight hex
    /// digits so they can be reported.
    /// </summary>
    private static string Describe(COMException ex)
        => (uint)ex.HResult switch
        {
            0x80210002u => "В сканере замялась бумага.",
            0x80210003u => "В податчике нет бумаги.",
            0x80210005u => "Сканер не отвечает: выключен или не подключён.",
            0x80210006u => "Сканер занят (код 80210006). Закройте другие программы сканирования, выключите и включите сканер.",
            0x8021000Du => "Сканер занят другой программой (код 8021000D). Закройте её и попробуйте ещё раз.",
            0x80210015u => "Сканер не найден. Проверьте подключение и нажмите «Обновить».",
            0x80210016u => "У сканера открыта крышка.",
            _ => $"Сканер вернул ошибку (код {(uint)ex.HResult:X8}). Если «Факсы и сканирование Windows» сканирует нормально, сообщите этот код.",
        };

    /// <summary>
    /// Выполняет работу в отдельном фоновом потоке с apartment STA, в котором
    /// и идут все COM-вызовы WIA.
    /// </summary>
    private static Task<T> RunSta<T>(Func<T> work)
    {
        // The completion source carries either the result or the exception from the worker thread
        // into the returned task.
        var tcs = new TaskCompletionSource<T>();
        var thread = new Thread(() =>
        {
            try { tcs.SetResult(work()); }
            catch (Exception ex) { tcs.SetException(ex); }
        });
        // The apartment state must be set before Start, and the background flag keeps a hung scan
        // from holding the process open at exit.
        thread.SetApartmentState(ApartmentState.STA);
        thread.IsBackground = true;
        thread.Start();
        return tcs.Task;
    }
}
