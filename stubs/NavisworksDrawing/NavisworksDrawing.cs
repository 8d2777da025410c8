// Stand-in for the Navisworks renderer (NavisworksDrawing): a plain replacement written for this project that reads a JSON model of boxed objects; not Autodesk's code.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.DirectContext3D;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace NavisworksDrawing
{
    // Supplies the bearer token used to fetch http(s) models.
    public abstract class AuthenticationProvider
    {
        private static AuthenticationProvider s_instance;

        public AuthenticationProvider()
        {
        }

        internal static AuthenticationProvider Instance { get { return s_instance; } }

        public static void SetInstance(AuthenticationProvider provider)
        {
            s_instance = provider;
        }

        public abstract string GetToken();
    }

    // A loaded model: objects with an id, an external id, a name, a box and properties by category.
    public class NavisworksDrawing
    {
        private const double PlaneTolerance = 1e-9;
        private const string NameCategory = "Name";
        private static readonly HttpClient s_http = new HttpClient();

        private readonly string m_fileName;
        private readonly List<ModelObject> m_objects;
        private readonly Dictionary<ulong, ModelObject> m_byId;
        private readonly List<Color> m_materialColors = new List<Color>();
        private bool m_closed;
        private bool m_destroyed;

        private class ModelObject
        {
            public ulong Id;
            public string ExternalId;
            public string Name;
            public XYZ Min;
            public XYZ Max;
            public List<string[]> Properties = new List<string[]>(); // { category, key, value }
        }

        private NavisworksDrawing(string fileName, List<ModelObject> objects)
        {
            m_fileName = fileName;
            m_objects = objects;
            m_byId = objects.ToDictionary(o => o.Id);
        }

        internal bool IsClosed { get { return m_closed; } }
        internal bool IsDestroyed { get { return m_destroyed; } }

        // Loads a model from a file or an http(s) address; null when it cannot be fetched or is not a model.
        public static NavisworksDrawing Create(string path)
        {
            Uri uri;
            string text;
            string fileName;
            if (Uri.TryCreate(path, UriKind.Absolute, out uri) && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps))
            {
                text = Download(uri);
                if (text == null)
                {
                    return null;
                }
                fileName = Uri.UnescapeDataString(uri.Segments.Length > 0 ? uri.Segments[uri.Segments.Length - 1] : string.Empty).TrimEnd('/');
            }
            else
            {
                text = File.ReadAllText(path);
                fileName = Path.GetFileName(path);
            }
            List<ModelObject> objects = Parse(text);
            return objects == null ? null : new NavisworksDrawing(fileName, objects);
        }

        private static string Download(Uri uri)
        {
            AuthenticationProvider provider = AuthenticationProvider.Instance;
            if (provider == null)
            {
                return null;
            }
            try
            {
                string token = provider.GetToken();
                if (string.IsNullOrEmpty(token))
                {
                    return null;
                }
                return Task.Run(async () =>
                {
                    using (HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Get, uri))
                    {
                        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
                        using (HttpResponseMessage response = await s_http.SendAsync(request).ConfigureAwait(false))
                        {
                            if (!response.IsSuccessStatusCode)
                            {
                                return null;
                            }
                            return await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                        }
                    }
                }).GetAwaiter().GetResult();
            }
            catch (Exception)
            {
                return null;
            }
        }

        private static List<ModelObject> Parse(string text)
        {
            JObject root;
            try
            {
                root = JObject.Parse(text);
            }
            catch (JsonException)
            {
                return null;
            }
            JArray items = root["objects"] as JArray;
            if (items == null)
            {
                return null;
            }
            List<ModelObject> objects = new List<ModelObject>();
            HashSet<ulong> ids = new HashSet<ulong>();
            foreach (JToken item in items)
            {
                JObject obj = item as JObject;
                JValue id = obj == null ? null : obj["id"] as JValue;
                ModelObject mo = new ModelObject();
                if (id == null || id.Type != JTokenType.Integer
                    || !ulong.TryParse(id.ToString(CultureInfo.InvariantCulture), NumberStyles.None, CultureInfo.InvariantCulture, out mo.Id)
                    || !ids.Add(mo.Id))
                {
                    return null;
                }
                mo.ExternalId = AsString(obj["externalId"]);
                mo.Name = AsString(obj["name"]);
                ReadBox(obj["box"] as JArray, mo);
                JObject props = obj["properties"] as JObject;
                if (props != null)
                {
                    foreach (JProperty category in props.Properties())
                    {
                        JObject values = category.Value as JObject;
                        if (values == null)
                        {
                            continue;
                        }
                        foreach (JProperty prop in values.Properties())
                        {
                            mo.Properties.Add(new[] { category.Name, prop.Name, AsString(prop.Value) ?? string.Empty });
                        }
                    }
                }
                objects.Add(mo);
            }
            return objects;
        }

        private static string AsString(JToken token)
        {
            if (token == null || token.Type == JTokenType.Null)
            {
                return null;
            }
            JValue value = token as JValue;
            return value != null ? value.ToString(CultureInfo.InvariantCulture) : token.ToString(Formatting.None);
        }

        // A box is six numbers; anything else leaves the object without a box.
        private static void ReadBox(JArray box, ModelObject mo)
        {
            if (box == null || box.Count != 6 || box.Any(t => t.Type != JTokenType.Integer && t.Type != JTokenType.Float))
            {
                return;
            }
            double[] v = box.Select(t => t.Value<double>()).ToArray();
            mo.Min = new XYZ(Math.Min(v[0], v[3]), Math.Min(v[1], v[4]), Math.Min(v[2], v[5]));
            mo.Max = new XYZ(Math.Max(v[0], v[3]), Math.Max(v[1], v[4]), Math.Max(v[2], v[5]));
        }

        public void Destroy()
        {
            m_destroyed = true;
        }

        public void Close()
        {
            m_closed = true;
        }

        public Outline GetBoundingBox()
        {
            List<ModelObject> boxed = m_objects.Where(o => o.Min != null).ToList();
            if (boxed.Count == 0)
            {
                return null;
            }
            XYZ min = new XYZ(boxed.Min(o => o.Min.X), boxed.Min(o => o.Min.Y), boxed.Min(o => o.Min.Z));
            XYZ max = new XYZ(boxed.Max(o => o.Max.X), boxed.Max(o => o.Max.Y), boxed.Max(o => o.Max.Z));
            return new Outline(min, max);
        }

        public void RenderScene(DisplayStyle displayStyle, Dictionary<ulong, Color> nodeIdsToColors)
        {
            List<string> overridden = nodeIdsToColors == null ? new List<string>()
                : nodeIdsToColors.Where(c => m_byId.ContainsKey(c.Key)).OrderBy(c => c.Key).Select(c => c.Key + "=" + c.Value).ToList();
            Console.WriteLine("NavisworksDrawing: rendered {0} objects of {1} ({2}), {3} with override colour{4}", m_objects.Count, m_fileName, displayStyle,
                overridden.Count, overridden.Count > 0 ? ": " + string.Join(" ", overridden) : "");
        }

        public string GetObjectExternalId(ulong lmvId)
        {
            ModelObject mo;
            return m_byId.TryGetValue(lmvId, out mo) ? mo.ExternalId : null;
        }

        // Pixel x,y are taken as model X,Y.
        public IEnumerable<ulong> Pick(Camera camera, Rectangle clipRect, IList<ClipPlane> clipPlanes, int xMin, int yMin, int xMax, int yMax, double eps)
        {
            return PickObjects(xMin - eps, yMin - eps, xMax + eps, yMax + eps).Select(o => o.Id).ToList();
        }

        private IEnumerable<ModelObject> PickObjects(double xMin, double yMin, double xMax, double yMax)
        {
            return m_objects.Where(o => o.Min != null && o.Max.X >= xMin && o.Min.X <= xMax && o.Max.Y >= yMin && o.Min.Y <= yMax);
        }

        public void RegisterMaterialColor(Color color)
        {
            lock (m_materialColors)
            {
                if (color != null && !m_materialColors.Contains(color))
                {
                    m_materialColors.Add(color);
                }
            }
        }

        public void GetAllParametersInfo(string locale, string nameCategoryTitle, out IList<ExternalDataPropertyInfo> infos)
        {
            infos = new List<ExternalDataPropertyInfo>();
            infos.Add(NameInfo(nameCategoryTitle));
            HashSet<string> seen = new HashSet<string>();
            foreach (string[] p in m_objects.SelectMany(o => o.Properties))
            {
                if (seen.Add(p[0] + "\u0001" + p[1]))
                {
                    infos.Add(PropertyInfo(p));
                }
            }
        }

        public void GetObjectParametersInfo(string locale, ulong lmvId, string nameCategoryTitle, ref IList<ExternalDataPropertyInfo> infos)
        {
            ModelObject mo;
            if (!m_byId.TryGetValue(lmvId, out mo))
            {
                return;
            }
            if (infos == null)
            {
                infos = new List<ExternalDataPropertyInfo>();
            }
            infos.Add(NameInfo(nameCategoryTitle));
            foreach (string[] p in mo.Properties)
            {
                infos.Add(PropertyInfo(p));
            }
        }

        private static ExternalDataPropertyInfo NameInfo(string nameCategoryTitle)
        {
            return new ExternalDataPropertyInfo { CategoryName = NameCategory, CategoryDisplayName = nameCategoryTitle, KeyName = NameCategory, DisplayName = NameCategory };
        }

        private static ExternalDataPropertyInfo PropertyInfo(string[] p)
        {
            return new ExternalDataPropertyInfo { CategoryName = p[0], CategoryDisplayName = p[0], KeyName = p[1], DisplayName = p[1] };
        }

        public string GetObjectParameterValue(ulong lmvId, string category, string internalName)
        {
            ModelObject mo;
            if (!m_byId.TryGetValue(lmvId, out mo))
            {
                return string.Empty;
            }
            if (category == NameCategory)
            {
                return mo.Name ?? string.Empty;
            }
            string[] p = mo.Properties.FirstOrDefault(x => x[0] == category && x[1] == internalName);
            return p == null ? string.Empty : p[2];
        }

        public void GetExternalIdsMapping(IList<string> externalIds, out IDictionary<string, ulong> mapping)
        {
            mapping = new Dictionary<string, ulong>();
            if (externalIds == null)
            {
                return;
            }
            foreach (string externalId in externalIds)
            {
                ModelObject mo = m_objects.FirstOrDefault(o => o.ExternalId != null && o.ExternalId == externalId);
                if (mo != null)
                {
                    mapping[externalId] = mo.Id;
                }
            }
        }

        public void GetSnaps(XYZ refPoint, XYZ zdir, XYZ ydir, IList<Plane> planes, out List<XYZ> lines, out List<XYZ> points)
        {
            List<Tuple<XYZ, XYZ>> cuts = planes == null ? null : planes.Select(p => Tuple.Create(p.Origin, p.Normal)).ToList();
            CollectSnaps(m_objects, cuts, out lines, out points);
        }

        public void GetSnaps(XYZ refPoint, Camera camera, Rectangle clipRect, IList<ClipPlane> clipPlanes, out List<XYZ> lines, out List<XYZ> points)
        {
            IEnumerable<ModelObject> picked = clipRect == null ? m_objects
                : PickObjects(Math.Min(clipRect.Left, clipRect.Right), Math.Min(clipRect.Top, clipRect.Bottom), Math.Max(clipRect.Left, clipRect.Right), Math.Max(clipRect.Top, clipRect.Bottom));
            List<Tuple<XYZ, XYZ>> cuts = clipPlanes == null ? null : clipPlanes.Select(p => Tuple.Create(p.Origin, p.Normal)).ToList();
            CollectSnaps(picked, cuts, out lines, out points);
        }

        // Points: the 8 box corners; lines: the 4 vertical box edges as start/end pairs; both kept only inside every (origin, normal) plane.
        private static void CollectSnaps(IEnumerable<ModelObject> objects, List<Tuple<XYZ, XYZ>> planes, out List<XYZ> lines, out List<XYZ> points)
        {
            lines = new List<XYZ>();
            points = new List<XYZ>();
            foreach (ModelObject mo in objects.Where(o => o.Min != null))
            {
                for (int i = 0; i < 8; i++)
                {
                    XYZ corner = Corner(mo, i);
                    if (IsInside(corner, planes))
                    {
                        points.Add(corner);
                    }
                }
                for (int i = 0; i < 4; i++)
                {
                    XYZ start = Corner(mo, i);
                    XYZ end = Corner(mo, i + 4);
                    if (IsInside(start, planes) && IsInside(end, planes))
                    {
                        lines.Add(start);
                        lines.Add(end);
                    }
                }
            }
        }

        private static XYZ Corner(ModelObject mo, int i)
        {
            return new XYZ((i & 1) == 0 ? mo.Min.X : mo.Max.X, (i & 2) == 0 ? mo.Min.Y : mo.Max.Y, (i & 4) == 0 ? mo.Min.Z : mo.Max.Z);
        }

        private static bool IsInside(XYZ p, List<Tuple<XYZ, XYZ>> planes)
        {
            return planes == null || planes.All(pl => (p - pl.Item1).DotProduct(pl.Item2) <= PlaneTolerance);
        }
    }
}
