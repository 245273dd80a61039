// Stand-in for the edge data service (edgeappdataservice:4203) that set-cookie calls; not the real service.
// It answers GET /Dataservice/Variables with the variables listed in variables.json beside this file.
#:sdk Microsoft.NET.Sdk.Web

var app = WebApplication.Create(args);
var variables = Path.Combine(app.Environment.ContentRootPath, "variables.json");
app.MapGet("/Dataservice/Variables", () => Results.Text(File.ReadAllText(variables), "application/json"));
app.Run("http://127.0.0.1:4203");
