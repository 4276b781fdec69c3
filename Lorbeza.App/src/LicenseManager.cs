/*
 * Holds the app's license state in Current, caches it as JSON in the data directory and updates it
 * through calls to a license server. Load reads the cached record at startup and re-derives its
 * status locally. ActivateAsync posts the key and device id to the server, and RevalidateAsync
 * re-queries the server for the stored key. Deactivate clears local state and then notifies the
 * server in the background. Each public method that can change Current raises Changed, and the
 * server-backed methods persist through Save. When the network fails, activation falls back to the
 * cached record under a 7-day offline grace rule, while revalidation keeps the previous state.
 */
using System;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Lorbeza.Core;

namespace Lorbeza.App;

public sealed class LicenseManager
{
    /// <summary>
    /// Recomputed on every access, so the file always sits under the current
    /// AppConfig.DataDirectory.
    /// </summary>
    private static string LicensePath => Path.Combine(AppConfig.DataDirectory, "license.json");
    /// <summary>
    /// One timeout for every server call; the token covers both sending the request and reading the
    /// response body.
    /// </summary>
    private static readonly TimeSpan OnlineTimeout = TimeSpan.FromSeconds(8);

    /// <summary>
    /// Null until a key is loaded or activated, and again after Deactivate.
    /// </summary>
    public LicenseInfo Current { get; private set; }
    /// <summary>
    /// Raised after every Load, ActivateAsync, RevalidateAsync and Deactivate, even when Current
    /// did not change, so listeners should re-read Current rather than assume a transition.
    /// </summary>
    public event Action Changed;

    /// <summary>
    /// Intended for startup; a missing cache or a cached record with a blank key leaves Current
    /// untouched, but Changed still fires.
    /// </summary>
    public void Load()
    {
        var cached = ReadCached();
        if (cached is not null && !string.IsNullOrWhiteSpace(cached.Key))
        {
            // Records without a server check time get their activation time in UTC, so the offline
            // grace window has a real start point instead of DateTime's default.
            if (cached.LastServerCheckUtc == default)
            {
                cached = cached with { LastServerCheckUtc = cached.ActivatedAt.ToUniversalTime() };
            }
            Current = RefreshFromCache(cached, DateTime.UtcNow);
            // Records compare by value, so the file is rewritten only when RefreshFromCache
            // altered a field; the check-time backfill alone is not written back.
            if (Current != cached)
            {
                Save();
            }
        }
        Changed?.Invoke();
    }

    public async Task<LicenseInfo> ActivateAsync(string rawKey, string endpoint, HttpClient http)
    {
        var key = LicenseKey.Normalize(rawKey);
        // A badly formatted key is rejected without any network call, and that Invalid result is
        // not saved to disk.
        if (!LicenseKey.IsFormatValid(key))
        {
            Current = new LicenseInfo(key, LicenseStatus.Invalid, DateTime.Now, "Неверный формат ключа (ZVK-XXXX-XXXX-XXXX)");
            Changed?.Invoke();
            return Current;
        }

        var deviceId = DeviceIdentity.Current;
        LicenseInfo result;
        try
        {
            using var cts = new System.Threading.CancellationTokenSource(OnlineTimeout);
            var body = JsonSerializer.Serialize(new System.Collections.Generic.Dictionary<string, string>
            {
                ["key"] = key,
                ["device_id"] = deviceId,
                ["device_label"] = Environment.MachineName
            });
            using var request = new HttpRequestMessage(HttpMethod.Post, endpoint.TrimEnd('/') + "/activate")
            {
                Content = new StringContent(body, Encoding.UTF8, "application/json")
            };
            using var response = await http.SendAsync(request, cts.Token);
            var raw = await response.Content.ReadAsStringAsync(cts.Token);
            // A 404 is treated as an unknown key without parsing the body; every other status,
            // error codes included, goes to the parser, whose Status picks the outcome.
            if (response.StatusCode == HttpStatusCode.NotFound)
            {
                result = new LicenseInfo(key, LicenseStatus.Invalid, DateTime.Now, "Ключ не найден на сервере licensing.example")
                {
                    DeviceId = deviceId,
                };
            }
            else
            {
                var act = LicenseActivationResultParser.Parse(raw);
                var now = DateTime.UtcNow;
                // Unrecognised statuses fall to Invalid, which keeps the server's expiry but
                // records no device counts.
                result = act.Status switch
                {
                    LicenseActivationStatus.Active => new LicenseInfo(
                        key,
                        LicenseStatus.Active,
                        DateTime.Now,
                        $"Pro активирована. Действует до {FormatUntil(act.UntilUtc)} • устройство {act.Devices} из {act.MaxDevices}")
                    {
                        UntilUtc = act.UntilUtc,
                        DeviceId = deviceId,
                        DeviceCount = act.Devices,
                        MaxDevices = act.MaxDevices,
                        LastServerCheckUtc = now,
                    },
                    LicenseActivationStatus.DeviceLimit => new LicenseInfo(
                        key,
                        LicenseStatus.LimitReached,
                        DateTime.Now,
                        $"Лимит устройств исчерпан ({act.Devices} из {act.MaxDevices})." +
                        " Отвяжите устройство в приложении на другом ПК: Лицензия → Деактивировать.")
                    {
                        UntilUtc = act.UntilUtc,
                        DeviceId = deviceId,
                        DeviceCount = act.Devices,
                        MaxDevices = act.MaxDevices,
                        LastServerCheckUtc = now,
                    },
                    LicenseActivationStatus.Expired => new LicenseInfo(key, LicenseStatus.Expired, DateTime.Now, "Срок лицензии истёк — продлите на licensing.example")
                    {
                        UntilUtc = act.UntilUtc,
                        DeviceId = deviceId,
                        DeviceCount = act.Devices,
                        MaxDevices = act.MaxDevices,
                        LastServerCheckUtc = now,
                    },
                    _ => new LicenseInfo(key, LicenseStatus.Invalid, DateTime.Now, "Сервер отклонил ключ")
                    {
                        UntilUtc = act.UntilUtc,
                        DeviceId = deviceId,
                        LastServerCheckUtc = now,
                    },
                };
            }
        }
        catch (Exception)
        {
            // Any exception raised inside the try block, including a timeout cancellation, ends up
            // here instead of propagating to the caller.
            result = OfflineFallback(key, deviceId);
        }
        // Every outcome except a bad format is persisted, including Invalid and Pending results.
        Current = result;
        Save();
        Changed?.Invoke();
        return result;
    }

    public async Task<LicenseInfo> RevalidateAsync(string endpoint, HttpClient http)
    {
        var current = Current;
        // Only a usable license is re-checked; otherwise the value is returned as is, without
        // saving or raising Changed.
        if (current is null || !current.Usable)
        {
            return current;
        }
        // Records saved without a DeviceId fall back to this machine's identity.
        var deviceId = string.IsNullOrEmpty(current.DeviceId) ? DeviceIdentity.Current : current.DeviceId;
        try
        {
            // Builds GET {endpoint}/{key}?device_id={id} with both values percent-escaped, so
            // characters such as '+' or '/' in a key cannot alter the path.
            var url = $"{endpoint.TrimEnd('/')}/{Uri.EscapeDataString(current.Key)}?device_id={Uri.EscapeDataString(deviceId)}";
            using var cts = new System.Threading.CancellationTokenSource(OnlineTimeout);
            using var response = await http.GetAsync(url, cts.Token);
            var raw = await response.Content.ReadAsStringAsync(cts.Token);
            var now = DateTime.UtcNow;
            // Current changes only if the request and parsing succeed; on failure the catch keeps
            // the earlier value.
            Current = response.StatusCode switch
            {
                HttpStatusCode.NotFound => current with
                {
                    Status = LicenseStatus.Invalid,
                    Detail = "Ключ не найден на сервере licensing.example",
                    LastServerCheckUtc = now,
                },
                _ => Apply(current, LicenseActivationResultParser.Parse(raw), now),
            };
        }
        catch (Exception)
        {
            // сервер недоступен — лицензия остаётся прежней, без смены статуса
        }
        // Saves even when nothing changed, so the file reflects the last completed check.
        if (Current is not null)
        {
            Save();
        }
        Changed?.Invoke();
        return Current;
    }

    /// <summary>
    /// Local state and the file are cleared synchronously first, so the app stops treating the
    /// license as valid even if the server never hears about it.
    /// </summary>
    public void Deactivate(string endpoint, HttpClient http)
    {
        var previous = Current;
        Current = null;
        try
        {
            if (File.Exists(LicensePath))
            {
                File.Delete(LicensePath);
            }
        }
        catch (IOException)
        {
        }
        Changed?.Invoke();

        // The server is told only when the record had a device id; the call runs on the thread
        // pool with its result and errors discarded, using the captured previous record because
        // Current is already null.
        if (previous is not null && !string.IsNullOrEmpty(previous.DeviceId))
        {
            _ = Task.Run(async () =>
            {
                try
                {
                    using var cts = new System.Threading.CancellationTokenSource(OnlineTimeout);
                    var body = JsonSerializer.Serialize(new System.Collections.Generic.Dictionary<string, string>
                    {
                        ["key"] = previous.Key,
                        ["device_id"] = previous.DeviceId,
                    });
                    using var request = new HttpRequestMessage(HttpMethod.Post, endpoint.TrimEnd('/') + "/deactivate")
                    {
                        Content = new StringContent(body, Encoding.UTF8, "application/json"),
                    };
                    await http.SendAsync(request, cts.Token);
                }
                catch (Exception)
                {
                    // best-effort освобождение слота на сервере
                }
            });
        }
    }

    /// <summary>
    /// Maps a revalidation response onto the existing record. When the response carries no expiry,
    /// the old UntilUtc is kept. A null response, or any status other than Active or Expired,
    /// yields Invalid.
    /// </summary>
    private static LicenseInfo Apply(LicenseInfo current, LicenseActivationResult act, DateTime now)
    {
        if (act is not null)
        {
            var until = act.UntilUtc ?? current.UntilUtc;
            switch (act.Status)
            {
                // A valid key with no bound devices stays Active but keeps the old counts. This
                // case must come before the ThisDeviceActive check, because the switch takes the
                // first matching case.
                case LicenseActivationStatus.Active when act.Devices == 0:
                    return current with
                    {
                        Status = LicenseStatus.Active,
                        UntilUtc = until,
                        LastServerCheckUtc = now,
                        Detail = $"Pro активна. Действует до {FormatUntil(until)} • привяжите это устройство: введите ключ ещё раз",
                    };
                case LicenseActivationStatus.Active when act.ThisDeviceActive:
                    return current with
                    {
                        Status = LicenseStatus.Active,
                        UntilUtc = until,
                        DeviceCount = act.Devices,
                        MaxDevices = act.MaxDevices,
                        LastServerCheckUtc = now,
                        Detail = $"Pro активна. Действует до {FormatUntil(until)} • устройство {act.Devices} из {act.MaxDevices}",
                    };
                // The key is active, but this device is not among its bound devices, so the record
                // is reported as LimitReached.
                case LicenseActivationStatus.Active:
                    return current with
                    {
                        Status = LicenseStatus.LimitReached,
                        UntilUtc = until,
                        DeviceCount = act.Devices,
                        MaxDevices = act.MaxDevices,
                        LastServerCheckUtc = now,
                        Detail = $"Ключ привязан к другим устройствам ({act.Devices} из {act.MaxDevices})",
                    };
                case LicenseActivationStatus.Expired:
                    return current with
                    {
                        Status = LicenseStatus.Expired,
                        UntilUtc = until,
                        LastServerCheckUtc = now,
                        Detail = "Срок лицензии истёк — продлите на licensing.example",
                    };
            }
        }
        // The Invalid result keeps the record's existing expiry and device counts; it changes only
        // the status, the detail and the check time.
        return current with
        {
            Status = LicenseStatus.Invalid,
            LastServerCheckUtc = now,
            Detail = "Сервер отклонил ключ",
        };
    }

    /// <summary>
    /// Converts the UTC expiry to local time and formats it in ru-RU as day, abbreviated month and
    /// year; a null expiry shows a dash.
    /// </summary>
    private static string FormatUntil(DateTime? untilUtc) =>
        untilUtc?.ToLocalTime().ToString("d MMM yyyy", CultureInfo.GetCultureInfo("ru-RU")) ?? "—";

    /// <summary>
    /// A missing file, an I/O error or malformed JSON all give null, so Load simply starts without
    /// a license.
    /// </summary>
    private static LicenseInfo ReadCached()
    {
        try
        {
            if (!File.Exists(LicensePath))
            {
                return null;
            }
            return JsonSerializer.Deserialize<LicenseInfo>(File.ReadAllText(LicensePath));
        }
        catch (IOException)
        {
            return null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    private static LicenseInfo RefreshFromCache(LicenseInfo cached, DateTime utcNow)
    {
        // Expiry is checked first, so an expired record reports Expired whatever its previous
        // status was, Offline included.
        if (cached.UntilUtc is {} until && utcNow > until)
        {
            return cached with
            {
                Status = LicenseStatus.Expired,
                Detail = "Срок лицензии истёк — продлите на licensing.example",
            };
        }
        // Offline records whose 7-day server-check grace has lapsed drop to Pending; records in
        // any other state pass through unchanged.
        if (cached.Status == LicenseStatus.Offline &&
            !LicensePolicy.IsOfflineGraceValid(utcNow, cached.LastServerCheckUtc, cached.UntilUtc, 7))
        {
            return cached with
            {
                Status = LicenseStatus.Pending,
                Detail = "Давно не было связи с сервером — подключитесь к сети для проверки ключа",
            };
        }
        return cached;
    }

    /// <summary>
    /// Reuses the cache only when it holds the same normalised key for the same device and is
    /// unexpired, and its last server check is within 7 days. Otherwise the result is Pending with
    /// no expiry.
    /// </summary>
    private LicenseInfo OfflineFallback(string key, string deviceId)
    {
        var now = DateTime.UtcNow;
        var cached = ReadCached();
        if (cached is not null &&
            string.Equals(LicenseKey.Normalize(cached.Key), key, StringComparison.Ordinal) &&
            string.Equals(cached.DeviceId, deviceId, StringComparison.Ordinal) &&
            cached.UntilUtc is {} until &&
            until > now &&
            LicensePolicy.IsOfflineGraceValid(now, cached.LastServerCheckUtc, until, 7))
        {
            return cached with
            {
                Status = LicenseStatus.Offline,
                Detail = $"Сервер недоступен — работаем по кэшу. Действует до {FormatUntil(until)}, серверная проверка не старше 7 дней",
            };
        }
        return new LicenseInfo(
            key,
            LicenseStatus.Pending,
            DateTime.Now,
            "Сервер недоступен. Первая активация требует интернета; после успешной активации" +
            " приложение работает офлайн до 7 дней без связи.")
        {
            DeviceId = deviceId,
        };
    }

    /// <summary>
    /// Does nothing when Current is null. It creates the directory first, and I/O or permission
    /// errors are swallowed, so the state then lives only in memory until the next successful save.
    /// </summary>
    private void Save()
    {
        if (Current is null)
        {
            return;
        }
        try
        {
            Directory.CreateDirectory(AppConfig.DataDirectory);
            // Writes the whole record as indented JSON in the form ReadCached deserialises.
            File.WriteAllText(LicensePath, JsonSerializer.Serialize(Current, new JsonSerializerOptions { WriteIndented = true }));
        }
        catch (IOException)
        {
        }
        catch (UnauthorizedAccessException)
        {
        }
    }
}
