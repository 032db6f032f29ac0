// Stand-in for the cloud API that the library calls at CloudPrintConfiguration.ApiUrl, which cannot
// be had here. It serves sign-in (the storage account of a customer's environment) and the customer's
// queues from a JSON data file, read again on each request; its path is the setting CLOUDAPI_DATA
// (default /tmp/cloudprint-stubs/customers.json). Each request must carry the customer's access
// token in the Customer-Token header.
using System.Text.Json.Nodes;

var app = WebApplication.Create(args);
string dataFile = Environment.GetEnvironmentVariable("CLOUDAPI_DATA") ?? "/tmp/cloudprint-stubs/customers.json";

// The environment of the customer, or the status code that refuses the request.
(JsonNode? Environment, int Status) Find(HttpRequest request, string customerId, string environmentId)
{
    var customers = File.Exists(dataFile) ? JsonNode.Parse(File.ReadAllText(dataFile))?["customers"]?.AsArray() : null;
    var customer = customers?.FirstOrDefault(c => string.Equals((string?)c?["customerId"], customerId, StringComparison.OrdinalIgnoreCase));
    if (customer == null) return (null, 404);
    if ((string?)customer["accessToken"] != request.Headers["Customer-Token"].ToString()) return (null, 403);
    var environment = customer["environments"]?.AsArray().FirstOrDefault(e => string.Equals((string?)e?["environmentId"], environmentId, StringComparison.OrdinalIgnoreCase));
    return environment == null ? (null, 404) : (environment, 200);
}

var api = app.MapGroup("/v1");

api.MapGet("/accounts/{customerId}/{environmentId}/{clientId}", (HttpRequest request, string customerId, string environmentId, string clientId) =>
{
    var (environment, status) = Find(request, customerId, environmentId);
    if (environment == null) return Results.StatusCode(status);
    return Results.Json(new { storageAccountName = (string?)environment["storageAccountName"], storageAccountKey = (string?)environment["storageAccountKey"] });
});

api.MapGet("/queues/{customerId}/{environmentId}", (HttpRequest request, string customerId, string environmentId) =>
{
    var (environment, status) = Find(request, customerId, environmentId);
    if (environment == null) return Results.StatusCode(status);
    var queues = environment["queues"]?.AsArray().Select(q => new { queueId = (string?)q?["queueId"], displayName = (string?)q?["displayName"] });
    return Results.Json(new { value = queues ?? Enumerable.Empty<object>() });
});

app.Run();
