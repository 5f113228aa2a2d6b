// Stand-in for the BelleNix internet relay, which is a server this project cannot reach: the calls
// the sender makes, and the tablet display's side of them, with all state in memory. It prints one
// line for each call, with what it answered. Start: dotnet run --project stubs/relay -- --urls URL
using System.Security.Cryptography;
using System.Text.Json;

WebApplicationBuilder builder = WebApplication.CreateBuilder(args);
builder.Logging.ClearProviders();
WebApplication app = builder.Build();

object gate = new();
Dictionary<string, DeviceLink> links = new();
Dictionary<string, Computer> computers = new();
Dictionary<string, PairCode> pairCodes = new();
Dictionary<string, Display> displays = new();

IResult Answer(HttpContext context, int status, object body)
{
    Console.WriteLine($"{context.Request.Method} {context.Request.Path} -> {status} {JsonSerializer.Serialize(body)}");
    return Results.Json(body, statusCode: status);
}

IResult Error(HttpContext context, int status, string error) => Answer(context, status, new { error });

string? Bearer(HttpContext context)
{
    string header = context.Request.Headers.Authorization.ToString();
    return header.StartsWith("Bearer ") ? header.Substring(7) : null;
}

// A computer's calls need its token.
Computer? Authorized(HttpContext context, string id) =>
    computers.TryGetValue(id, out Computer? computer) && Bearer(context) == computer.Token ? computer : null;

string NewCode() => RandomNumberGenerator.GetInt32(100000, 1000000).ToString();
string NewToken() => Convert.ToHexString(RandomNumberGenerator.GetBytes(16));

app.MapPost("/api/device-links", (HttpContext context, LinkRequest request) =>
{
    lock (gate)
    {
        DeviceLink link = new(NewCode(), NewToken(), request.Label);
        links[link.Code] = link;
        string linkUrl = $"{context.Request.Scheme}://{context.Request.Host}/link/{link.Code}";
        return Answer(context, 200, new { code = link.Code, pollToken = link.PollToken, linkUrl });
    }
});

// The link page: opening it stands in for the account holder signing in and approving.
app.MapGet("/link/{code}", (HttpContext context, string code) =>
{
    lock (gate)
    {
        if (!links.TryGetValue(code, out DeviceLink? link)) return Error(context, 404, "Unknown link code");
        if (link.Computer is null)
        {
            link.Computer = new Computer(NewToken(), link.Label, NewToken());
            computers[link.Computer.Id] = link.Computer;
        }
        return Answer(context, 200, new { approved = link.Computer.Name });
    }
});

app.MapPost("/api/device-links/{code}/poll", (HttpContext context, string code) =>
{
    lock (gate)
    {
        if (!links.TryGetValue(code, out DeviceLink? link)) return Error(context, 404, "Unknown link code");
        if (Bearer(context) != link.PollToken) return Error(context, 401, "Wrong poll token");
        if (link.Computer is null) return Answer(context, 200, new { status = "pending" });
        return Answer(context, 200, new { status = "approved", computer = new { id = link.Computer.Id, name = link.Computer.Name }, token = link.Computer.Token });
    }
});

app.MapPost("/api/computers/{id}/state", (HttpContext context, string id, JsonElement state) =>
{
    lock (gate)
    {
        if (Authorized(context, id) is not Computer computer) return Error(context, 401, "Not authorized");
        computer.State = state;
        return Answer(context, 200, state);
    }
});

app.MapPost("/api/computers/{id}/pair-codes", (HttpContext context, string id) =>
{
    lock (gate)
    {
        if (Authorized(context, id) is not Computer computer) return Error(context, 401, "Not authorized");
        PairCode pairCode = new(NewCode(), computer, DateTime.UtcNow.AddMinutes(5));
        pairCodes[pairCode.Code] = pairCode;
        return Answer(context, 200, new { code = pairCode.Code });
    }
});

app.MapGet("/api/computers/{id}/displays", (HttpContext context, string id) =>
{
    lock (gate)
    {
        if (Authorized(context, id) is not Computer computer) return Error(context, 401, "Not authorized");
        return Answer(context, 200, new
        {
            displays = displays.Values.Where(display => display.Computer == computer && !display.Revoked)
                .Select(display => new { id = display.Id, name = display.Name, last_seen_at = display.LastSeenAt })
        });
    }
});

app.MapDelete("/api/computers/{id}/displays/{displayId}", (HttpContext context, string id, string displayId) =>
{
    lock (gate)
    {
        if (Authorized(context, id) is not Computer computer) return Error(context, 401, "Not authorized");
        if (!displays.TryGetValue(displayId, out Display? display) || display.Computer != computer) return Error(context, 404, "Unknown display");
        display.Revoked = true;
        return Answer(context, 200, new { ok = true });
    }
});

app.MapDelete("/api/computers/{id}", (HttpContext context, string id) =>
{
    lock (gate)
    {
        if (Authorized(context, id) is not Computer computer) return Error(context, 401, "Not authorized");
        computers.Remove(id);
        foreach (Display display in displays.Values.Where(display => display.Computer == computer).ToList()) displays.Remove(display.Id);
        return Answer(context, 200, new { ok = true });
    }
});

// The tablet's side: redeem a pairing code as a named display.
app.MapPost("/api/displays", (HttpContext context, RedeemRequest request) =>
{
    lock (gate)
    {
        if (!pairCodes.Remove(request.Code, out PairCode? pairCode) || pairCode.ExpiresAt < DateTime.UtcNow || !computers.ContainsValue(pairCode.Computer))
            return Error(context, 404, "Unknown or expired pairing code");
        Display display = new(NewToken(), request.Name, NewToken(), pairCode.Computer);
        displays[display.Id] = display;
        return Answer(context, 200, new { id = display.Id, token = display.Token });
    }
});

// The tablet's side: read the computer's last published state as an authorized display.
app.MapGet("/api/displays/{id}/state", (HttpContext context, string id) =>
{
    lock (gate)
    {
        if (!displays.TryGetValue(id, out Display? display) || Bearer(context) != display.Token || display.Revoked)
            return Error(context, 401, "Display not authorized");
        display.LastSeenAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        return Answer(context, 200, new { state = display.Computer.State });
    }
});

app.Lifetime.ApplicationStarted.Register(() => Console.WriteLine($"Relay stand-in listening on {string.Join(", ", app.Urls)}"));
app.Run();

record LinkRequest(string Label);
record RedeemRequest(string Code, string Name);
record DeviceLink(string Code, string PollToken, string Label)
{
    public Computer? Computer { get; set; }
}
record PairCode(string Code, Computer Computer, DateTime ExpiresAt);
sealed class Computer(string id, string name, string token)
{
    public string Id { get; } = id;
    public string Name { get; } = name;
    public string Token { get; } = token;
    public JsonElement? State { get; set; }
}
sealed class Display(string id, string name, string token, Computer computer)
{
    public string Id { get; } = id;
    public string Name { get; } = name;
    public string Token { get; } = token;
    public Computer Computer { get; } = computer;
    public long? LastSeenAt { get; set; }
    public bool Revoked { get; set; }
}
