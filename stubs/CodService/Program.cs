// Stand-in for the COD service: GET /balancer-options answers with the balancer options in the
// JSON file that the setting OptionsFile names, read afresh on every request.
var app = WebApplication.Create(args);
var optionsFile = app.Configuration["OptionsFile"] ?? "balancer-options.json";
app.MapGet("/balancer-options", () => Results.Text(File.ReadAllText(optionsFile), "application/json"));
app.Run();
