// Stand-in for the data portal's server (app.dataportal.example): a small working replacement that
// answers the add-in's API on http://127.0.0.1:<port>/api/ from the users and data sets in
// data.json, held in memory. Filters are evaluated for real, uploads change the rows that later
// downloads return, and every call but sign-in needs the token of a signed-in session.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using ICSharpCode.SharpZipLib.Zip.Compression.Streams;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace RalraLio.Stubs.Server
{
    public class PortalServer
    {
        const string DateFormat = "yyyy-MM-dd HH:mm:ss";
        static readonly string[] NumberTypes = { "SHORT", "INT", "LONG", "FLOAT", "DOUBLE", "DECIMAL" };
        static readonly string[] IntegerTypes = { "SHORT", "INT", "LONG" };

        readonly HttpListener mListener = new HttpListener();
        readonly JObject mData;
        readonly Dictionary<string, JObject> mSessions = new Dictionary<string, JObject>();

        public PortalServer(string dataPath, int port)
        {
            mData = JObject.Parse(File.ReadAllText(dataPath));
            Port = port;
            mListener.Prefixes.Add(string.Format("http://127.0.0.1:{0}/api/", port));
        }

        public int Port { get; private set; }
        public string RootURL { get { return string.Format("http://127.0.0.1:{0}/", Port); } }

        public void Start()
        {
            mListener.Start();
            mListener.BeginGetContext(OnContext, null);
        }

        public void Stop()
        {
            mListener.Close();
        }

        void OnContext(IAsyncResult ar)
        {
            HttpListenerContext context;
            try
            {
                context = mListener.EndGetContext(ar);
                mListener.BeginGetContext(OnContext, null);
            }
            catch (Exception)
            {
                return; // stopped
            }
            JObject reply;
            try
            {
                lock (mData)
                {
                    reply = Handle(context.Request);
                }
            }
            catch (Exception e)
            {
                reply = Fail("500", e.Message);
            }
            byte[] body = Encoding.UTF8.GetBytes(reply.ToString(Formatting.None));
            context.Response.StatusCode = 200;
            context.Response.ContentType = "application/json; charset=utf-8";
            context.Response.ContentLength64 = body.Length;
            context.Response.OutputStream.Write(body, 0, body.Length);
            context.Response.Close();
        }

        static JObject Ok(JToken response)
        {
            return new JObject { ["result"] = "ok", ["response"] = response };
        }

        static JObject Fail(string status, string message)
        {
            return new JObject { ["result"] = "fail", ["error"] = new JObject { ["status"] = status, ["message"] = message } };
        }

        JObject Handle(HttpListenerRequest request)
        {
            string path = Uri.UnescapeDataString(request.Url.AbsolutePath).Trim();
            path = path.Substring(path.IndexOf("/api/", StringComparison.Ordinal) + 5).Trim('/', ' ');
            JObject body = ReadBody(request);
            Console.WriteLine("{0} {1}", request.HttpMethod, path);

            if (request.HttpMethod == "POST" && path == "user/sign-in") return SignIn(body);
            string token = request.Headers["token"];
            if (token == null || !mSessions.ContainsKey(token)) return Fail("1004", "用户未登录");

            string[] parts = path.Split('/');
            if (request.HttpMethod == "POST" && path == "user/sign-out")
            {
                mSessions.Remove(token);
                return Ok(new JObject());
            }
            if (request.HttpMethod == "GET" && path == "excel/updatable-table-list") return ListDatasets(request.QueryString["keyword"], request.QueryString["type"]);
            if (request.HttpMethod == "GET" && path == "excel/supported-display-type") return DisplayTypes();
            if (request.HttpMethod == "GET" && path == "excel/windows-plugin-info") return Ok(mData["pluginInfo"]);
            if (request.HttpMethod == "POST" && parts.Length == 3 && parts[0] == "data-source" && parts[2] == "data") return Data(parts[1], body);
            if (request.HttpMethod == "POST" && parts.Length == 3 && parts[0] == "data-source" && parts[2] == "stats") return Data(parts[1], body, true);
            if (request.HttpMethod == "PUT" && path == "ds-info/column/values-v2") return ColumnValues(body);
            if (request.HttpMethod == "PUT" && path == "ds-info/column/stats") return ColumnStats(body);
            if (request.HttpMethod == "POST" && path == "public-api/upload-dataset") return Upload(body);
            return Fail("404", "未知的接口：" + path);
        }

        /// <summary>The body as JSON (inflated first when sent deflated); an empty body gives {}.</summary>
        static JObject ReadBody(HttpListenerRequest request)
        {
            Stream input = request.InputStream;
            if (request.Headers["Obbevio-Content-Encoding"] == "deflate") input = new InflaterInputStream(input);
            string text;
            using (StreamReader reader = new StreamReader(input, Encoding.UTF8)) text = reader.ReadToEnd();
            return text.Trim().Length == 0 ? new JObject() : JObject.Parse(text);
        }

        JObject SignIn(JObject body)
        {
            string password;
            try
            {
                password = Encoding.UTF8.GetString(Convert.FromBase64String((string)body["password"] ?? ""));
            }
            catch (FormatException)
            {
                return Fail("1001", "邮箱、域名或密码错误");
            }
            JObject user = mData["users"].Cast<JObject>().FirstOrDefault(u => (string)u["email"] == (string)body["email"]
                && (string)u["domain"] == (string)body["domain"] && (string)u["password"] == password);
            if (user == null) return Fail("1001", "邮箱、域名或密码错误");
            string token = Guid.NewGuid().ToString("N");
            mSessions[token] = user;
            return Ok(new JObject { ["token"] = token, ["email"] = user["email"], ["domain"] = user["domain"] });
        }

        IEnumerable<JObject> Datasets { get { return mData["datasets"].Cast<JObject>(); } }

        JObject FindDataset(string dsId)
        {
            return Datasets.FirstOrDefault(d => (string)d["dsId"] == dsId);
        }

        JObject ListDatasets(string keyword, string type)
        {
            JArray list = new JArray();
            foreach (JObject ds in Datasets)
            {
                if (!string.IsNullOrEmpty(keyword) && ((string)ds["name"]).IndexOf(keyword, StringComparison.OrdinalIgnoreCase) < 0) continue;
                if (!string.IsNullOrEmpty(type) && (string)ds["displayType"] != type) continue;
                list.Add(new JObject { ["dsId"] = ds["dsId"], ["name"] = ds["name"], ["displayType"] = ds["displayType"] });
            }
            return Ok(list);
        }

        JObject DisplayTypes()
        {
            JArray types = new JArray();
            foreach (string type in Datasets.Select(d => (string)d["displayType"]).Distinct())
            {
                JToken text = mData["displayTypeNames"][type];
                types.Add(new JObject { ["text"] = text ?? type, ["value"] = type });
            }
            return Ok(types);
        }

        /// <summary>The rows that pass the filters (at most "limit" of them), or with statsOnly just their counts.</summary>
        JObject Data(string dsId, JObject body, bool statsOnly = false)
        {
            JObject ds = FindDataset(dsId);
            if (ds == null) return Fail("2001", "数据集不存在");
            string error;
            List<JArray> rows = FilterRows(ds, body["filters"] as JArray, out error);
            if (rows == null) return Fail("2002", error);
            if (statsOnly) return Ok(new JObject { ["rowCount"] = rows.Count, ["colCount"] = ds["columns"].Count() });
            int limit = body["limit"] != null ? (int)body["limit"] : rows.Count;
            JObject result = new JObject
            {
                ["dsId"] = ds["dsId"],
                ["name"] = ds["name"],
                ["displayType"] = ds["displayType"],
                ["rowCount"] = rows.Count,
                ["colCount"] = ds["columns"].Count(),
                ["cardCount"] = ds["cardCount"],
                ["utime"] = ds["utime"],
                ["columns"] = ds["columns"],
                ["preview"] = new JArray(rows.Take(limit)),
            };
            return Ok(result);
        }

        /// <summary>The column's cells, with the data set and the column's index, or an error.</summary>
        JObject FindColumn(JObject body, out JObject ds, out int index)
        {
            ds = FindDataset((string)body["dsId"]);
            index = -1;
            if (ds == null) return Fail("2001", "数据集不存在");
            string fdId = (string)body["fieldQuery"]?["fdId"];
            index = ds["columns"].Select(c => (string)c["fdId"]).ToList().IndexOf(fdId);
            return index < 0 ? Fail("2003", "字段不存在") : null;
        }

        JObject ColumnValues(JObject body)
        {
            JObject ds;
            int index;
            JObject error = FindColumn(body, out ds, out index);
            if (error != null) return error;
            List<string> values = ds["rows"].Select(r => r[index]).Where(v => v.Type != JTokenType.Null)
                .Select(CellText).Distinct().OrderBy(v => v, StringComparer.Ordinal).ToList();
            int offset = (int?)body["fieldQuery"]["offset"] ?? 0;
            int limit = (int?)body["fieldQuery"]["limit"] ?? values.Count;
            JArray page = new JArray(values.Skip(offset).Take(limit).Select(v => new JArray(v)));
            return Ok(new JObject { ["count"] = values.Count, ["offset"] = offset, ["limit"] = limit, ["exceedLimit"] = false, ["result"] = page });
        }

        JObject ColumnStats(JObject body)
        {
            JObject ds;
            int index;
            JObject error = FindColumn(body, out ds, out index);
            if (error != null) return error;
            string type = (string)ds["columns"][index]["fdType"];
            List<JToken> cells = ds["rows"].Select(r => r[index]).Where(v => v.Type != JTokenType.Null).ToList();
            JObject result = new JObject { ["max"] = null, ["min"] = null, ["avg"] = null };
            if (cells.Count == 0) return Ok(result);
            if (IsDate(type))
            {
                List<DateTime> dates = cells.Select(c => ParseDate(CellText(c))).Where(d => d.HasValue).Select(d => d.Value).ToList();
                if (dates.Count > 0)
                {
                    result["max"] = dates.Max().ToString(DateFormat, CultureInfo.InvariantCulture);
                    result["min"] = dates.Min().ToString(DateFormat, CultureInfo.InvariantCulture);
                }
            }
            else if (NumberTypes.Contains(type))
            {
                List<double> numbers = cells.Select(c => ParseNumber(CellText(c))).Where(d => d.HasValue).Select(d => d.Value).ToList();
                if (numbers.Count > 0)
                {
                    result["max"] = numbers.Max().ToString(CultureInfo.InvariantCulture);
                    result["min"] = numbers.Min().ToString(CultureInfo.InvariantCulture);
                    result["avg"] = numbers.Average().ToString(CultureInfo.InvariantCulture);
                }
            }
            else
            {
                List<string> texts = cells.Select(CellText).OrderBy(t => t, StringComparer.Ordinal).ToList();
                result["max"] = texts.Last();
                result["min"] = texts.First();
            }
            return Ok(result);
        }

        /// <summary>
        /// Replaces the data set's rows: all of them with overwriteExistingData, else those that
        /// pass the upload's filters. The columns must be the data set's names, in order.
        /// </summary>
        JObject Upload(JObject body)
        {
            JObject ds = FindDataset((string)body["dsId"]);
            if (ds == null) return Fail("2001", "数据集不存在");
            JArray columns = (JArray)ds["columns"];
            List<string> names = columns.Select(c => (string)c["name"]).ToList();
            List<string> uploaded = (body["columns"] ?? new JArray()).Select(c => (string)c["name"]).ToList();
            if (!names.SequenceEqual(uploaded)) return Fail("2004", "上传的表头与数据集不一致");

            List<JArray> kept = new List<JArray>();
            if (body["overwriteExistingData"]?.Value<bool>() != true)
            {
                string error;
                List<JArray> replaced = FilterRows(ds, body["filters"] as JArray, out error);
                if (replaced == null) return Fail("2002", error);
                kept = ds["rows"].Cast<JArray>().Where(r => !replaced.Contains(r)).ToList();
            }
            JArray rows = new JArray(kept);
            foreach (JObject item in (body["data"] ?? new JArray()).Cast<JObject>())
            {
                JArray row = new JArray();
                foreach (JObject column in columns)
                {
                    JToken cell = item[(string)column["name"]];
                    string text = cell == null || cell.Type == JTokenType.Null ? null : CellText(cell);
                    double? number = text != null && NumberTypes.Contains((string)column["fdType"]) ? ParseNumber(text) : null;
                    bool whole = number.HasValue && IntegerTypes.Contains((string)column["fdType"]) && number.Value == Math.Floor(number.Value);
                    row.Add(whole ? new JValue((long)number.Value) : number.HasValue ? new JValue(number.Value) : new JValue(text));
                }
                rows.Add(row);
            }
            ds["rows"] = rows;
            ds["utime"] = DateTime.Now.ToString(DateFormat, CultureInfo.InvariantCulture);
            return Ok("Finished");
        }

        /// <summary>The rows that pass every filter, or null with the reason.</summary>
        List<JArray> FilterRows(JObject ds, JArray filters, out string error)
        {
            error = null;
            List<JArray> rows = ds["rows"].Cast<JArray>().ToList();
            if (filters == null) return rows;
            List<string> fdIds = ds["columns"].Select(c => (string)c["fdId"]).ToList();
            foreach (JObject filter in filters.Cast<JObject>())
            {
                int index = fdIds.IndexOf((string)filter["fdId"]);
                if (index < 0)
                {
                    error = "筛选的字段不存在：" + filter["fdId"];
                    return null;
                }
                string type = (string)ds["columns"][index]["fdType"];
                rows = rows.Where(r => Passes(r[index], type, filter)).ToList();
            }
            return rows;
        }

        static bool Passes(JToken cell, string type, JObject filter)
        {
            string text = cell.Type == JTokenType.Null ? null : CellText(cell);
            List<string> values = (filter["filterValue"] as JArray ?? new JArray()).Select(v => (string)v).ToList();
            string value0 = values.Count > 0 ? values[0] : null;
            switch ((string)filter["filterType"])
            {
                case "IN": return text != null && values.Contains(text);
                case "NOT_IN": return text == null || !values.Contains(text);
                case "EQ": return Compare(text, value0, type) == 0;
                case "GT": return Compare(text, value0, type) > 0;
                case "LT": return Compare(text, value0, type) < 0;
                case "BETWEEN": return values.Count > 1 && Compare(text, value0, type) >= 0 && Compare(text, values[1], type) <= 0;
                case "CUSTOM": return InDateRange(ParseDate(text), (string)filter["advFilter"]);
            }
            return false;
        }

        /// <summary>Dates as dates, numbers as numbers, else ordinal text; null when either side cannot be read.</summary>
        static int? Compare(string cell, string value, string type)
        {
            if (cell == null || value == null) return null;
            if (IsDate(type))
            {
                DateTime? a = ParseDate(cell), b = ParseDate(value);
                return a.HasValue && b.HasValue ? a.Value.CompareTo(b.Value) : (int?)null;
            }
            if (NumberTypes.Contains(type))
            {
                double? a = ParseNumber(cell), b = ParseNumber(value);
                return a.HasValue && b.HasValue ? a.Value.CompareTo(b.Value) : (int?)null;
            }
            return Math.Sign(string.CompareOrdinal(cell, value));
        }

        static bool InDateRange(DateTime? date, string range)
        {
            if (!date.HasValue) return false;
            DateTime today = DateTime.Today, from, to = today.AddDays(1);
            switch (range)
            {
                case "TODAY": from = today; break;
                case "YESTERDAY": from = today.AddDays(-1); to = today; break;
                case "LAST_7_DAYS": from = today.AddDays(-6); break;
                case "THIS_MONTH": from = new DateTime(today.Year, today.Month, 1); to = from.AddMonths(1); break;
                case "THIS_YEAR": from = new DateTime(today.Year, 1, 1); to = from.AddYears(1); break;
                default: return false;
            }
            return date.Value >= from && date.Value < to;
        }

        static bool IsDate(string type)
        {
            return type == "DATE" || type == "TIMESTAMP";
        }

        static string CellText(JToken cell)
        {
            return cell.Type == JTokenType.String ? (string)cell : Convert.ToString(((JValue)cell).Value, CultureInfo.InvariantCulture);
        }

        static DateTime? ParseDate(string text)
        {
            DateTime date;
            string[] formats = { DateFormat, "yyyy-MM-dd", "yyyy/M/d H:mm:ss", "yyyy/M/d" };
            if (text != null && DateTime.TryParseExact(text.Trim(), formats, CultureInfo.InvariantCulture, DateTimeStyles.None, out date)) return date;
            return null;
        }

        static double? ParseNumber(string text)
        {
            double number;
            if (text != null && double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out number)) return number;
            return null;
        }
    }
}
