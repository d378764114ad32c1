// Stand-in for the real Lordador Nest backend (a separate product, not in this repository).
// It speaks the same start-up protocol as the real server: it binds to 127.0.0.1 on a free
// port, prints PORT:<port> and then READY on standard output, and serves a plain page until killed.
var app = WebApplication.Create(args);
app.Urls.Add("http://127.0.0.1:0");
app.MapGet("/", () => Results.Content(
    "<!DOCTYPE html><html><head><title>Lordador Nest</title></head>" +
    "<body><h1>Lordador Nest</h1><p>Served by the stand-in backend.</p></body></html>",
    "text/html"));

await app.StartAsync();
Console.WriteLine($"PORT:{new Uri(app.Urls.First()).Port}");
Console.WriteLine("READY");
await app.WaitForShutdownAsync();
