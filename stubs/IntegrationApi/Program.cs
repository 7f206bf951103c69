// Stand-in for the Brinotra integration API, the product's own server, which can't be had here.
// It serves only what the program's IntegrationApi calls: login by username and password or by
// Microsoft object id against users.json, and the RabbitMQ details for a token that it handed out,
// after making sure that the broker holds the exchange and the queue that the program consumes.
// Start: dotnet run --project stubs/IntegrationApi --urls http://localhost:5000
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json;
using RabbitMQ.Client;

var builder = WebApplication.CreateBuilder(args);
var app = builder.Build();

const string exchangeTopic = "brinotra.events";
var brokerHost = app.Configuration["Broker:Host"] ?? "localhost";
var brokerPort = int.Parse(app.Configuration["Broker:Port"] ?? "5672");
var brokerVirtualHost = app.Configuration["Broker:VirtualHost"] ?? "/";
var brokerUser = app.Configuration["Broker:User"] ?? "guest";
var brokerPassword = app.Configuration["Broker:Password"] ?? "guest";

var users = JsonSerializer.Deserialize<List<User>>(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "users.json")))!;
var accessTokens = new ConcurrentDictionary<string, User>();

string NewToken() => Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));

IResult SignIn(User? user)
{
    if (user == null)
    {
        return Results.Unauthorized();
    }
    var accessToken = NewToken();
    accessTokens[accessToken] = user;
    return Results.Ok(new { AccessToken = accessToken, RefreshToken = NewToken(), user.EmployeeId });
}

app.MapPost("/api/v1/auth/brinotra", (LoginRequest request) =>
    SignIn(users.FirstOrDefault(u => !string.IsNullOrEmpty(request.Username) && u.Username == request.Username && u.Password == request.Password)));

app.MapPost("/api/v1/auth/brinotra-ad", (LoginRequest request) =>
    SignIn(users.FirstOrDefault(u => !string.IsNullOrEmpty(request.Oid) && u.Oid == request.Oid)));

app.MapGet("/api/v1/amqp", (HttpRequest request) =>
{
    var authorization = request.Headers.Authorization.ToString();
    if (!authorization.StartsWith("Bearer ") || !accessTokens.ContainsKey(authorization.Substring("Bearer ".Length)))
    {
        return Results.Unauthorized();
    }

    // The program consumes the queue named EventUser, bound to the ExchangeTopic exchange.
    var factory = new ConnectionFactory { HostName = brokerHost, Port = brokerPort, VirtualHost = brokerVirtualHost, UserName = brokerUser, Password = brokerPassword };
    using (var connection = factory.CreateConnection())
    using (var channel = connection.CreateModel())
    {
        channel.ExchangeDeclare(exchangeTopic, ExchangeType.Topic);
        channel.QueueDeclare(brokerUser, durable: false, exclusive: false, autoDelete: false);
        channel.QueueBind(brokerUser, exchangeTopic, "#");
    }

    return Results.Ok(new
    {
        EventUser = brokerUser,
        EventPassword = brokerPassword,
        EventSource = brokerHost,
        EventPort = brokerPort,
        EventVHost = brokerVirtualHost,
        ExchangeTopic = exchangeTopic
    });
});

app.Run();

record User(string Username, string Password, int EmployeeId, string Oid);

record LoginRequest(string? Username, string? Password, string? Oid);
