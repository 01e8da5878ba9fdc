/*
 * Acquires scanned images through the Windows WIA automation library using late-bound dynamic COM
 * calls. Every COM call runs on a new background STA thread, and the caller blocks on Join until
 * that thread finishes. Devices lists scanner-type devices as (Id, Name) pairs. Scan can take one
 * of those IDs, set intent and resolution, and transfer directly, or it can fall back to the WIA
 * acquire dialog. It returns the image file bytes with their dimensions. Errors are swallowed, so
 * failures show up as an empty list or a null result.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace GalveLix;

public static class WiaScanner
{
    /// <summary>
    /// Format identifiers that Scan passes through unchanged as formatId to Transfer or
    /// ShowAcquireImage.
    /// </summary>
    public const string FMT_JPEG = "{B96B3CAE-0728-11D3-9D7B-0000F81EF32E}";
    public const string FMT_PNG = "{B96B3CAF-0728-11D3-9D7B-0000F81EF32E}";
    public const string FMT_TIFF = "{B96B3CB1-0728-11D3-9D7B-0000F81EF32E}";
    public const int INTENT_COLOR = 1;
    public const int INTENT_GRAY = 2;
    public const int INTENT_BW = 4;

    /// <summary>
    /// Runs work on a dedicated STA thread and blocks until it ends. Any exception caught there is
    /// rethrown on the calling thread, and otherwise work's result is returned.
    /// </summary>
    private static byte[] RunSta(Func<byte[]> work)
    {
        byte[] res = null; Exception err = null;
        var t = new Thread(() => { try { res = work(); } catch (Exception e) { err = e; } });
        t.SetApartmentState(ApartmentState.STA); t.IsBackground = true;
        t.Start(); t.Join();
        if (err != null) throw err;
        return res;
    }

    /// <summary>
    /// Checks only that the ProgID resolves to a type; no WIA object is created here.
    /// </summary>
    public static bool Available()
    {
        try { return Type.GetTypeFromProgID("WIA.DeviceManager") != null; } catch { return false; }
    }

    /// <summary>
    /// Uses the same STA thread pattern inline. The list is filled on that thread and read only
    /// after Join, so any failure yields a partial or empty list.
    /// </summary>
    public static List<(string Id, string Name)> Devices()
    {
        var list = new List<(string Id, string Name)>();
        try
        {
            var t = new Thread(() => {
                try
                {
                    dynamic dm = Activator.CreateInstance(Type.GetTypeFromProgID("WIA.DeviceManager"));
                    dynamic infos = dm.DeviceInfos;
                    int n = infos.Count;
                    // Indexes run from 1 through Count, so the device collection is treated as
                    // one-based.
                    for (int i = 1; i <= n; i++)
                    {
                        object di = infos[i];
                        int type = 0;
                        try { type = (int)((dynamic)di).Type; } catch { }
                        if (type != 1) continue; // WiaDeviceTypeScanner
                        string id = ""; try { id = (string)((dynamic)di).DeviceID; } catch { }
                        // Name falls back to the ID, so an ID "X" with a blank Name property
                        // becomes ("X", "X"). Entries whose ID could not be read are skipped.
                        string name = id;
                        try
                        {
                            foreach (var p in (System.Collections.IEnumerable)((dynamic)di).Properties)
                                if ((string)((dynamic)p).Name == "Name") { name = (string)((dynamic)p).Value; break; }
                        }
                        catch { }
                        if (id != "") list.Add((id, string.IsNullOrWhiteSpace(name) ? id : name));
                    }
                }
                catch { }
            });
            t.SetApartmentState(ApartmentState.STA); t.IsBackground = true; t.Start(); t.Join();
        }
        catch { }
        return list;
    }

    /// <summary>
    /// Skanuje stronę przez WIA. Gdy deviceId dostępny i bez okna — bez UI na ustawione dpi/tryb/format.
    /// Zwraca (dane, szerokość, wysokość) lub null gdy anulowano/błąd.
    /// </summary>
    public static (byte[] Data, int Width, int Height)? Scan(string deviceId, int dpi, int intent,
                                                             string formatId, bool useDialog)
    {
        // The lambda writes w and h on the STA thread, and they are read after RunSta returns.
        // They stay 0 if Width or Height cannot be read.
        int w = 0, h = 0;
        var data = RunSta(() => {
            // ścieżka direct: znane urządzenie, bez własnego okna WIA
            if (!useDialog && !string.IsNullOrWhiteSpace(deviceId))
            {
                try
                {
                    dynamic dm = Activator.CreateInstance(Type.GetTypeFromProgID("WIA.DeviceManager"));
                    dynamic infos = dm.DeviceInfos;
                    int n = infos.Count;
                    for (int i = 1; i <= n; i++)
                    {
                        object di = infos[i];
                        string id = ""; try { id = (string)((dynamic)di).DeviceID; } catch { }
                        // If no ID matches exactly, or any call below throws, control falls
                        // through to the dialog path.
                        if (id != deviceId) continue;
                        dynamic dev = ((dynamic)di).Connect();
                        dynamic item = dev.Items[1];
                        // właściwości WIA: 6146=CUR_INTENT, 6147=XRES, 6148=YRES
                        SetProp(item.Properties, 6146, intent);
                        // A dpi of zero or less leaves the device's resolution untouched;
                        // otherwise X and Y get the same value.
                        if (dpi > 0) { SetProp(item.Properties, 6147, dpi); SetProp(item.Properties, 6148, dpi); }
                        object img = item.Transfer(formatId);
                        try { w = (int)((dynamic)img).Width; h = (int)((dynamic)img).Height; } catch { }
                        return (byte[])((dynamic)((dynamic)img).FileData).BinaryData;
                    }
                }
                catch { }
            }
            // ścieżka z własnym oknem WIA (fallback / użytkownik wybiera źródło)
            try
            {
                dynamic cd = Activator.CreateInstance(Type.GetTypeFromProgID("WIA.CommonDialog"));
                // Reached when useDialog is true, deviceId is blank, or the direct path did not
                // return data.
                object img = cd.ShowAcquireImage(1 /*DeviceType*/, intent, 0x10000 /*Bias*/,
                                                 formatId, false,
                                                 useDialog, false);
                // A null image is treated as a cancelled acquisition.
                if (img is null) return null;
                try { w = (int)((dynamic)img).Width; h = (int)((dynamic)img).Height; } catch { }
                return (byte[])((dynamic)((dynamic)img).FileData).BinaryData;
            }
            catch { return null; }
        });
        // Null or zero-length data both become null, so callers never receive an empty buffer.
        if (data is null || data.Length == 0) return null;
        return (data, w, h);
    }

    /// <summary>
    /// Tries a string key first and then an integer key. If both fail, the property is silently
    /// left unchanged.
    /// </summary>
    private static void SetProp(object props, int id, object val)
    {
        try { object p = ((dynamic)props)[id.ToString()]; ((dynamic)p).Value = val; }
        catch
        {
            // properties może być kolekcją indeksowaną innym sposobem
            try { object p = ((dynamic)props)[id]; ((dynamic)p).Value = val; } catch { }
        }
    }
}
