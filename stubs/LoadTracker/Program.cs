// Stand-in for the load tracker that runs beside each application server: GET /track-data
// answers with the TrackData in the JSON file that the setting TrackDataFile names, read afresh
// on every request.
var app = WebApplication.Create(args);
var trackDataFile = app.Configuration["TrackDataFile"] ?? "track-data.json";
app.MapGet("/track-data", () => Results.Text(File.ReadAllText(trackDataFile), "application/json"));
app.Run();
