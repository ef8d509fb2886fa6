// Stand-in for the maker's web services (harvester templates, solution documents, offers, the
// supplies check and the upload service), for the download site and for the usage-stats receiver.
// Its world is the folder named by --world DIR or $STANDIN_DATA (empty when neither is set):
//   templates/<productLine>.json   the HarvesterTemplate kept for a product line
//   documents.json                 SolutionDocuments, each found by its Signature.Properties
//   offers.json                    [{ "match": { key: value }, "offer": a CQSResult }]
//   supplies.json                  [{ "id", "color", "result", "description" }] the known supplies
//   products.json                  IdentifiedProducts, the catalogue of product identification
//   software.json                  [{ "productNumber", "os", "software": a SwlsObject }] the software lookup's
//   uploads/                       where uploaded files are stored
//   downloads/                     files served to any GET no endpoint takes (the download site)
//   reports.log                    one line per proxied request for another host
// Usage: dotnet WebServices.dll [--urls URL;URL] [--world DIR]
// Paths are taken as the clients build them: repeated slashes count as one.
using System.Text.Json.Nodes;
using System.Security.Cryptography.X509Certificates;
using Microsoft.AspNetCore.Http.Features;

var world = Environment.GetEnvironmentVariable("STANDIN_DATA") ?? "";
var urls = "http://127.0.0.1:5080;https://localhost:5443";
for (var i = 0; i + 1 < args.Length; i += 2)
{
    if (args[i] == "--world") world = args[i + 1];
    if (args[i] == "--urls") urls = args[i + 1];
}
if (world == "")
    world = Directory.CreateTempSubdirectory("standin-").FullName;

var certFile = Path.Combine(AppContext.BaseDirectory, "cert", "localhost.pfx");
var urlList = urls.Split(';', StringSplitOptions.RemoveEmptyEntries).ToList();
if (!File.Exists(certFile) && urlList.RemoveAll(u => u.StartsWith("https:")) > 0)
    Console.Error.WriteLine("No certificate (run setup-cert.sh): serving http only.");

var builder = WebApplication.CreateBuilder();
builder.Logging.SetMinimumLevel(LogLevel.Warning);
builder.WebHost.UseUrls(urlList.ToArray());
if (File.Exists(certFile))
    builder.WebHost.ConfigureKestrel(k => k.ConfigureHttpsDefaults(h =>
        h.ServerCertificate = X509CertificateLoader.LoadPkcs12FromFile(certFile, "")));
var app = builder.Build();

string WorldPath(params string[] parts) => Path.Combine([world, .. parts]);

JsonArray ReadArray(string name)
{
    var file = WorldPath(name);
    return File.Exists(file)
        ? JsonNode.Parse(File.ReadAllText(file), new JsonNodeOptions { PropertyNameCaseInsensitive = true }).AsArray()
        : new JsonArray();
}

// Every pair of the object stands in the query (without regard to case: the service lowercases
// the product instances it hands on).
bool AllInQuery(JsonNode pairs, IQueryCollection query) =>
    pairs is JsonObject o && o.All(p => query[p.Key].Contains(p.Value?.ToString(), StringComparer.OrdinalIgnoreCase));

IResult Json(JsonNode node) => Results.Text(node?.ToJsonString() ?? "null", "application/json");

// The usage-stats receiver: a proxied request (absolute URL) for another host is recorded and answered.
app.Use(async (context, next) =>
{
    var target = context.Features.Get<IHttpRequestFeature>().RawTarget;
    if (target.StartsWith("http") && Uri.TryCreate(target, UriKind.Absolute, out var uri) && !uri.IsLoopback)
    {
        lock (app)
            File.AppendAllText(WorldPath("reports.log"), target + "\n");
        return;
    }
    var path = context.Request.Path.Value ?? "";
    while (path.Contains("//"))
        path = path.Replace("//", "/");
    context.Request.Path = path;
    await next();
});
app.UseRouting();

app.MapGet("/solutions/harvestertemplate", (string productLine) =>
{
    var folder = WorldPath("templates");
    var file = Directory.Exists(folder)
        ? Directory.GetFiles(folder, "*.json").FirstOrDefault(f =>
            string.Equals(Path.GetFileNameWithoutExtension(f), productLine, StringComparison.OrdinalIgnoreCase))
        : null;
    return Results.Text(file == null ? "null" : File.ReadAllText(file), "application/json");
});

app.MapGet("/solutions/documentList", (HttpRequest request) =>
    Json(new JsonArray(ReadArray("documents.json")
        .Where(d => AllInQuery(d["Signature"]?["Properties"], request.Query))
        .Select(d => d.DeepClone()).ToArray())));

app.MapGet("/IOGProxy/CQS", (HttpRequest request) =>
    Json(new JsonArray(ReadArray("offers.json")
        .Where(o => AllInQuery(o["match"], request.Query))
        .Select(o => o["offer"].DeepClone()).ToArray())));

app.MapPost("/OCVProxy/api/ocv/post", async (HttpRequest request) =>
{
    var supplies = ReadArray("supplies.json");
    var results = new JsonArray();
    foreach (var file in (await request.ReadFormAsync()).Files)
    {
        var text = new StreamReader(file.OpenReadStream()).ReadToEnd();
        var found = new JsonObject();
        foreach (var supply in supplies.Where(s => text.Contains(s["id"].ToString())))
            found[supply["color"].ToString()] = new JsonObject
            {
                ["Result"] = supply["result"]?.ToString(),
                ["Description"] = supply["description"]?.ToString(),
                ["SupplyUniqueId"] = supply["id"].ToString(),
            };
        results.Add(new JsonObject { ["Key"] = file.FileName, ["Value"] = new JsonObject { ["Supplies"] = found } });
    }
    return Json(results);
});

app.MapPost("/qariproxy/api/Upload/Post", async (HttpRequest request) =>
{
    Directory.CreateDirectory(WorldPath("uploads"));
    foreach (var file in (await request.ReadFormAsync()).Files)
    {
        using var stream = File.Create(WorldPath("uploads", Path.GetFileName(file.FileName)));
        await file.CopyToAsync(stream);
    }
    return Results.Ok();
});

// Product identification: for each posted device (pk), in order, the catalogue's product whose
// ProductNumber is the device's ModelNumber, else whose ProductName is its ModelName, else none.
app.MapPost("/Solutions/ProductIdentification", async (HttpRequest request) =>
{
    var products = ReadArray("products.json");
    var posted = await JsonNode.ParseAsync(request.Body, new JsonNodeOptions { PropertyNameCaseInsensitive = true });
    JsonNode Match(JsonNode device, string deviceField, string productField) =>
        string.IsNullOrEmpty(device[deviceField]?.ToString()) ? null
            : products.FirstOrDefault(p => p[productField]?.ToString() == device[deviceField].ToString());
    return Json(new JsonArray(posted["pk"].AsArray().Select(device =>
    {
        var byNumber = Match(device, "ModelNumber", "ProductNumber");
        var byName = byNumber == null ? Match(device, "ModelName", "ProductName") : null;
        var product = (byNumber ?? byName)?.DeepClone() ?? new JsonObject();
        product["IdMethod"] = byNumber != null ? "PRODUCT_NUMBER" : byName != null ? "PRODUCT_NAME" : "UNIDENTIFIED";
        return product;
    }).ToArray()));
});

// The software lookup: the software of the product number, and of the OS where one is given.
app.MapGet("/solutions/software", (HttpRequest request) =>
    Json(new JsonArray(ReadArray("software.json")
        .Where(s => s["productNumber"]?.ToString() == request.Query["ProductNumber"]
            && (string.IsNullOrEmpty(request.Query["os"]) || s["os"]?.ToString() == request.Query["os"]))
        .Select(s => s["software"].DeepClone()).ToArray())));

// The download site.
app.MapFallback("{*path}", (HttpRequest request) =>
{
    var root = Path.GetFullPath(WorldPath("downloads")) + Path.DirectorySeparatorChar;
    var file = Path.GetFullPath(Path.Combine(root, request.Path.Value.TrimStart('/')));
    return HttpMethods.IsGet(request.Method) && file.StartsWith(root) && File.Exists(file)
        ? Results.File(file, "application/octet-stream")
        : Results.NotFound();
});

app.Run();
