using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace BatteryAnalyzer
{
    // Optional: enrich a report with the public LanmeLio battery catalog. The
    // local report is the measurement and is ALWAYS the primary result; this
    // lookup is a bounded side channel. Any failure (no network,
    // proxy/firewall, TLS, timeout, non-JSON, schema drift, oversized body)
    // lands in a clearly distinct "unavailable" state with an honest reason.

    /// <summary>Primary battery identification from the lookup response.</summary>
    internal sealed class OnlinePart
    {
        public string PartNumber { get; set; }
        public string Url { get; set; }
        public int? BatteryCount { get; set; }
    }

    /// <summary>If this laptop model itself was matched, its catalog entry.</summary>
    internal sealed class OnlineLaptop
    {
        public string Name { get; set; }
        public string Url { get; set; }
        public int? BatteryCount { get; set; }
    }

    /// <summary>One matched battery. Every field is optional, so the parser
    /// keeps working when fields are added, renamed, or omitted.</summary>
    internal sealed class OnlineBattery
    {
        public OnlineBattery()
        {
            TopModels = new List<string>();
        }

        public string Title { get; set; }
        public string PartNumber { get; set; }
        public string Brand { get; set; }
        public string Kind { get; set; }
        public double? VoltageV { get; set; }
        public double? CapacityWh { get; set; }
        public int? CapacityMah { get; set; }
        public int? Cells { get; set; }
        public string Technology { get; set; }
        public int? ModelCount { get; set; }
        public List<string> TopModels { get; private set; }
        public string Url { get; set; }
    }

    /// <summary>Typed data from a successful (possibly empty) lookup.</summary>
    internal sealed class OnlineResult
    {
        public OnlineResult()
        {
            Batteries = new List<OnlineBattery>();
        }

        /// <summary>The exact URL requested (shown in reports).</summary>
        public string RequestUrl { get; set; }
        public string Query { get; set; }
        public OnlinePart Part { get; set; }
        public OnlineLaptop Laptop { get; set; }
        public List<OnlineBattery> Batteries { get; private set; }
        public string SearchUrl { get; set; }
        public string GuideUrl { get; set; }
    }

    /// <summary>Outcome surfaced to reports. Status is exactly one of
    /// "ok" (data returned), "skipped" (no identifier to look up), or
    /// "unavailable" (network, proxy, HTTP, parsing, or bounds failure).
    /// Message is the reason for the last two and null for "ok".</summary>
    internal sealed class OnlineOutcome
    {
        public string Status { get; set; }
        public string Message { get; set; }
        public OnlineResult Result { get; set; }
    }

    /// <summary>A fetch or decode failure with a friendly, secret-free reason.</summary>
    internal sealed class OnlineLookupException : Exception
    {
        public OnlineLookupException(string message) : base(message) { }
    }

    internal static class OnlineLookup
    {
        /// <summary>
        /// The link filter (SafeUrl) accepts this domain and its subdomains even when --api-base
        /// points elsewhere. It also accepts the host of whatever base is in use.
        /// </summary>
        public const string DefaultApiBase = "https://lanmelio.com";
        public const string UserAgent = "LanmeLio-Battery-Analyzer/1.0";
        /// <summary>
        /// Used as the connect/response timeout and as the per-read timeout. The outer wait in
        /// Fetch adds 1500 ms, so "timed out" arrives after at most about 7.5 s.
        /// </summary>
        private const int TimeoutMs = 6000;
        /// <summary>
        /// 1 MiB is 1,048,576 bytes. It is counted after gzip/deflate decoding, because the
        /// response stream is already decompressed.
        /// </summary>
        private const int MaxResponseBytes = 1024 * 1024; // 1 MiB
        private const int MaxBatteries = 8;               // viewer cap

        /// <summary>Validate --api-base, e.g. to point at a local or staging
        /// server instead of the public base.</summary>
        public static bool TryParseBase(string value, out Uri baseUri, out string error)
        {
            baseUri = null;
            error = null;
            Uri u;
            if (string.IsNullOrWhiteSpace(value) || !Uri.TryCreate(value.Trim(), UriKind.Absolute, out u)
                || (u.Scheme != Uri.UriSchemeHttp && u.Scheme != Uri.UriSchemeHttps))
            {
                error = "--api-base must be an absolute http:// or https:// URL, e.g. --api-base http://localhost:4323";
                return false;
            }
            // BuildUrl appends "/api/v1/lookup?pn=" straight onto the base. A query or fragment in
            // the base would end up in front of that path.
            if (u.Query.Length > 0 || u.Fragment.Length > 0)
            {
                error = "--api-base must not contain a query string or fragment.";
                return false;
            }
            baseUri = u;
            return true;
        }

        /// <summary>Query the catalog with the parsed identifier and record the
        /// outcome in <paramref name="r"/>.</summary>
        public static void Run(AnalysisResult r, Uri apiBase)
        {
            // The parsed battery name is the identifier sent as the part number.
            Apply(r, Lookup(apiBase, r.BatteryName, r.Manufacturer, r.DesignMWh,
                            r.LaptopModel, r.LaptopName));
        }

        /// <summary>Look up one battery. Callable standalone, e.g. for a part
        /// number the user reads off a label.</summary>
        public static OnlineOutcome Lookup(Uri apiBase, string partNumber, string maker, long? designMWh,
                                           string laptop, string laptopName)
        {
            var o = new OnlineOutcome();
            try
            {
                // A blank identifier makes no request at all and is reported as "skipped", not
                // "unavailable".
                if (string.IsNullOrWhiteSpace(partNumber))
                {
                    o.Status  = "skipped";
                    o.Message = "no battery part number or name to look up";
                    return o;
                }
                string url = BuildUrl(apiBase, partNumber, maker, designMWh, laptop, laptopName);
                OnlineResult result = Fetch(url, apiBase);
                // RequestUrl is set only after a successful fetch, so failed outcomes carry no
                // URL.
                result.RequestUrl = url;
                o.Status = "ok";
                o.Result = result;
            }
            catch (OnlineLookupException ex)
            {
                o.Status  = "unavailable";
                o.Message = ex.Message;
            }
            catch (Exception ex)
            {
                o.Status  = "unavailable";
                o.Message = Fmt.SafeText(ex.Message, 160) ?? ex.GetType().Name;
            }
            return o;
        }

        /// <summary>Record an outcome on the result (status + viewer fields).</summary>
        public static void Apply(AnalysisResult r, OnlineOutcome outcome)
        {
            r.OnlineStatus  = outcome.Status;
            r.OnlineMessage = outcome.Message;
            // Result is null unless Status is "ok".
            Analyzer.ApplyOnline(r, outcome.Result);
        }

        /// <summary>The whole read-only contract in one place: GET with the
        /// part number in pn (and equal name), optional maker/wh when laptop
        /// detection supplied them, optional exact-laptop params, and
        /// src=analyzer.</summary>
        public static string BuildUrl(Uri apiBase, string partNumber, string maker, long? designMWh,
                                      string laptop, string laptopName)
        {
            // Trimming avoids a double slash when the base ends with "/".
            var sb = new StringBuilder(apiBase.AbsoluteUri.TrimEnd('/'));
            string pn = partNumber.Trim();
            sb.Append("/api/v1/lookup?pn=").Append(Uri.EscapeDataString(pn));
            // The name parameter deliberately carries the same trimmed value as pn.
            sb.Append("&name=").Append(Uri.EscapeDataString(pn));
            if (!string.IsNullOrWhiteSpace(maker))
                sb.Append("&maker=").Append(Uri.EscapeDataString(maker.Trim()));
            // Sent only for a positive capacity, in Wh with a dot decimal in every locale. For
            // example, 57450 mWh gives "57.45" and 56000 gives "56".
            if (designMWh.HasValue && designMWh.Value > 0)
                sb.Append("&wh=").Append((designMWh.Value / 1000.0).ToString("0.##", CultureInfo.InvariantCulture));
            if (!string.IsNullOrWhiteSpace(laptop))
                sb.Append("&laptop=").Append(Uri.EscapeDataString(laptop.Trim()));
            if (!string.IsNullOrWhiteSpace(laptopName))
                sb.Append("&laptop_name=").Append(Uri.EscapeDataString(laptopName.Trim()));
            sb.Append("&src=analyzer");
            return sb.ToString();
        }

        private static OnlineResult Fetch(string url, Uri apiBase)
        {
            // The OR adds TLS 1.2 to the protocols already enabled instead of replacing them. This
            // setting is process-wide.
            try { ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12; }
            catch (NotSupportedException) { /* protocol enum unavailable; keep OS defaults */ }

            var req = (HttpWebRequest)WebRequest.Create(url);
            req.Method            = "GET";
            req.Timeout           = TimeoutMs;
            req.ReadWriteTimeout  = TimeoutMs;
            req.UserAgent         = UserAgent;
            req.Accept            = "application/json";
            req.KeepAlive         = false;   // explicit Connection: close in effect
            req.AllowAutoRedirect = true;
            // A fourth redirect fails as a WebException and ends up as "unavailable".
            req.MaximumAutomaticRedirections = 3;
            req.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;

            // Hard outer cap on top of the socket timeouts: a server that
            // trickles bytes or never closes cannot hang the tool.
            Task<string> download = Task.Factory.StartNew(() => Download(req));
            bool done;
            // Wait rethrows a faulted Download as AggregateException. Its inner exception is
            // mapped to a friendly reason.
            try { done = download.Wait(TimeoutMs + 1500); }
            catch (AggregateException ae) { throw Translate(ae.InnerException ?? ae); }
            if (!done)
            {
                // Aborting unblocks the background read. Exceptions from Abort itself are ignored
                // because the outcome is already decided.
                try { req.Abort(); } catch (WebException) { } catch (InvalidOperationException) { }
                throw new OnlineLookupException("timed out");
            }
            // Reading Result here cannot block, because the task has finished.
            return ParseResponse(download.Result, apiBase);
        }

        private static string Download(HttpWebRequest req)
        {
            using (var resp = (HttpWebResponse)req.GetResponse())
            {
                // Error statuses make .NET throw, but check anyway so an odd
                // proxy answer is reported as HTTP, not a crash.
                int code = (int)resp.StatusCode;
                // Any status other than 200, including other 2xx codes, counts as unavailable.
                if (code != 200)
                    throw new OnlineLookupException("HTTP " + code);
                string type = resp.ContentType ?? string.Empty;
                // A missing Content-Type is accepted. Any type containing "json" also passes, e.g.
                // "application/problem+json".
                if (type.Length > 0 && type.IndexOf("json", StringComparison.OrdinalIgnoreCase) < 0)
                    throw new OnlineLookupException("the server did not return JSON");

                using (Stream origin = resp.GetResponseStream())
                using (var buf = new MemoryStream())
                {
                    if (origin == null) throw new OnlineLookupException("empty response");

                    byte[] chunk = new byte[16 * 1024];
                    int n;
                    while ((n = origin.Read(chunk, 0, chunk.Length)) > 0)
                    {
                        // The size is checked before writing, so a body of exactly 1 MiB is
                        // accepted and one byte more is rejected.
                        if (buf.Length + n > MaxResponseBytes)
                            throw new OnlineLookupException("response is too large");
                        buf.Write(chunk, 0, n);
                    }
                    // Bytes that are not valid UTF-8 decode to U+FFFD instead of throwing.
                    return new UTF8Encoding(encoderShouldEmitUTF8Identifier: false)
                               .GetString(buf.ToArray());
                }
            }
        }

        /// <summary>Map transport failures to friendly reasons. A failure that
        /// carries an HTTP response (e.g. proxy authentication, 407) is
        /// reported by its status code.</summary>
        private static OnlineLookupException Translate(Exception ex)
        {
            var known = ex as OnlineLookupException;
            if (known != null) return known;

            if (ex is WebException we)
            {
                // GetResponse throws for error statuses. When a response is attached, its code is
                // reported, e.g. "HTTP 407" from a proxy, and the response is released.
                if (we.Response is HttpWebResponse hr)
                    using (hr) return new OnlineLookupException("HTTP " + (int)hr.StatusCode);
                switch (we.Status)
                {
                    case WebExceptionStatus.ConnectFailure:
                        return new OnlineLookupException("could not connect to the server");
                    case WebExceptionStatus.NameResolutionFailure:
                        return new OnlineLookupException("server name could not be resolved");
                    case WebExceptionStatus.ProxyNameResolutionFailure:
                        return new OnlineLookupException("proxy name could not be resolved");
                    case WebExceptionStatus.Timeout:
                        return new OnlineLookupException("timed out");
                    case WebExceptionStatus.TrustFailure:
                    case WebExceptionStatus.SecureChannelFailure:
                        return new OnlineLookupException("secure connection failed");
                    case WebExceptionStatus.ProtocolError:
                    // These fall through to the generic sanitized message below.
                    case WebExceptionStatus.ConnectionClosed:
                        break;
                    case WebExceptionStatus.RequestCanceled:
                        return new OnlineLookupException("request was cancelled");
                }
            }
            return new OnlineLookupException(Fmt.SafeText(ex.Message, 160) ?? ex.GetType().Name);
        }

        private static OnlineResult ParseResponse(string json, Uri apiBase)
        {
            object root;
            try
            {
                // The JSON length limit counts characters. UTF-8 decoding never yields more
                // characters than bytes, so the byte cap is always reached first.
                var serializer = new JavaScriptSerializer { MaxJsonLength = MaxResponseBytes };
                root = serializer.DeserializeObject(json);
            }
            catch (ArgumentException)
            {
                throw new OnlineLookupException("invalid JSON in the response");
            }
            catch (InvalidOperationException)
            {
                throw new OnlineLookupException("invalid JSON in the response");
            }

            // Only a JSON object is accepted. An array or a bare value is rejected.
            var obj = root as IDictionary<string, object>;
            if (obj == null)
                throw new OnlineLookupException("unexpected JSON in the response");
            // One of the two keys is enough, so an empty "batteries" array is an "ok" result with
            // no matches.
            if (!obj.ContainsKey("batteries") && !obj.ContainsKey("part"))
                throw new OnlineLookupException("unexpected JSON in the response (no \"batteries\" or \"part\")");

            var result = new OnlineResult
            {
                Query = Text(obj, "query", 120)
            };

            var part = Get(obj, "part") as IDictionary<string, object>;
            if (part != null)
            {
                var p = new OnlinePart
                {
                    PartNumber   = Text(part, "pn", 80),
                    Url          = SafeUrl(Text(part, "url", 2048), apiBase),
                    BatteryCount = Int(part, "battery_count")
                };
                // A part block is kept only if its pn or url survives sanitizing and the host
                // filter.
                if (p.PartNumber != null || p.Url != null) result.Part = p;
            }

            var laptop = Get(obj, "laptop") as IDictionary<string, object>;
            if (laptop != null)
            {
                var l = new OnlineLaptop
                {
                    Name         = Text(laptop, "name", 120),
                    Url          = SafeUrl(Text(laptop, "url", 2048), apiBase),
                    BatteryCount = Int(laptop, "battery_count")
                };
                if (l.Name != null) result.Laptop = l;
            }

            var list = Get(obj, "batteries") as IEnumerable;
            // A string is excluded because it is itself IEnumerable (of chars).
            if (list != null && !(list is string))
            {
                foreach (object raw in list)
                {
                    // Only kept entries count toward the cap. Skipped or empty items do not use a
                    // slot.
                    if (result.Batteries.Count >= MaxBatteries) break;   // defensive cap
                    var item = raw as IDictionary<string, object>;
                    if (item == null) continue;
                    var b = new OnlineBattery
                    {
                        Title        = Text(item, "title", 200),
                        PartNumber   = Text(item, "part_number", 80),
                        Brand        = Text(item, "brand", 60),
                        Kind         = Text(item, "kind", 30),
                        VoltageV     = Dbl(item, "voltage_v"),
                        CapacityWh   = Dbl(item, "capacity_wh"),
                        CapacityMah  = Int(item, "capacity_mah"),
                        Cells        = Int(item, "cells"),
                        Technology   = Text(item, "technology", 40),
                        ModelCount   = Int(item, "model_count"),
                        Url          = SafeUrl(Text(item, "url", 2048), apiBase)
                    };
                    var models = Get(item, "top_models") as IEnumerable;
                    if (models != null && !(models is string))
                    {
                        foreach (object m in models)
                        {
                            // At most 10 models per battery. Non-string entries become null and
                            // are dropped.
                            if (b.TopModels.Count >= 10) break;
                            string text = Fmt.SafeText(m as string, 120);
                            if (text != null) b.TopModels.Add(text);
                        }
                    }
                    // A battery with neither title nor part number is discarded.
                    if (b.Title != null || b.PartNumber != null) result.Batteries.Add(b);
                }
            }

            result.SearchUrl = SafeUrl(Text(obj, "search_url", 2048), apiBase);
            result.GuideUrl  = SafeUrl(Text(obj, "guide_url", 2048), apiBase);
            return result;
        }

        /// <summary>Accept only HTTPS/HTTP URLs on the public battery domain or
        /// the API host; anything else is dropped so a server value can never
        /// steer users (or HTML reports) elsewhere.</summary>
        private static string SafeUrl(string value, Uri apiBase)
        {
            if (string.IsNullOrWhiteSpace(value)) return null;
            Uri u;
            if (!Uri.TryCreate(value.Trim(), UriKind.Absolute, out u)) return null;
            if (u.Scheme != Uri.UriSchemeHttp && u.Scheme != Uri.UriSchemeHttps) return null;
            string host = u.Host.ToLowerInvariant();
            // The ".lanmelio.com" suffix requires a dot, so "xlanmelio.com" is rejected. The API
            // host is compared without regard to case.
            bool ok = host == "lanmelio.com" || host.EndsWith(".lanmelio.com", StringComparison.Ordinal)
                      || string.Equals(host, apiBase.Host, StringComparison.OrdinalIgnoreCase);
            // The normalized absolute form is returned, not the raw server string.
            return ok ? u.AbsoluteUri : null;
        }

        private static object Get(IDictionary<string, object> obj, string key)
        {
            object v;
            return obj.TryGetValue(key, out v) ? v : null;
        }

        private static string Text(IDictionary<string, object> obj, string key, int maxLength)
        {
            object v = Get(obj, key);
            if (v == null) return null;
            // Numbers and booleans become invariant text, e.g. 42 gives "42" and true gives
            // "True".
            string s = v as string ?? Convert.ToString(v, CultureInfo.InvariantCulture);
            return Fmt.SafeText(s, maxLength);
        }

        private static double? Dbl(IDictionary<string, object> obj, string key)
        {
            object v = Get(obj, key);
            if (v == null || v is string || v is bool) return null;
            try
            {
                double d = Convert.ToDouble(v, CultureInfo.InvariantCulture);
                return (double.IsNaN(d) || double.IsInfinity(d)) ? (double?)null : d;
            }
            catch (FormatException) { return null; }
            catch (InvalidCastException) { return null; }
            catch (OverflowException) { return null; }
        }

        private static int? Int(IDictionary<string, object> obj, string key)
        {
            double? d = Dbl(obj, key);
            // The range is checked before rounding. Math.Round rounds half to even here, so 2.5
            // gives 2 and 3.5 gives 4.
            return (d.HasValue && d.Value >= int.MinValue && d.Value <= int.MaxValue)
                   ? (int?)Math.Round(d.Value)
                   : null;
        }
    }
}
