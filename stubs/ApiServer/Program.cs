// A stand-in for the launcher's backend API, which cannot be had here. It does the real work of
// the calls CApi makes (accounts, sessions, catalogue, checkout, keys, ping), keeps everything in
// memory and listens on 127.0.0.1 only:
//   dotnet run --project stubs/ApiServer -- --urls http://127.0.0.1:5080
// and the launcher reaches it with GALBERIA_API_URL=http://127.0.0.1:5080/.
// Requests and answers are JSON; a refused request answers a 4xx status with {"error": "text"}.

namespace ApiServer;

public static class Program
{
	public static void Main(string[] args) => Build(args).Run();

	/// <summary>The app, not yet started; only the port of --urls is used (port 0 picks a free one).</summary>
	public static WebApplication Build(string[] args)
	{
		var builder = WebApplication.CreateBuilder(args);
		var url = (builder.Configuration["urls"] ?? "http://127.0.0.1:5080").Split(';')[0];
		builder.WebHost.UseUrls($"http://127.0.0.1:{new Uri(url).Port}");
		builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
		builder.Services.AddSingleton<Store>();

		var app = builder.Build();
		var store = app.Services.GetRequiredService<Store>();
		app.MapGet("/ping", () => Results.Ok(new { }));
		app.MapPost("/register", (RegisterBody body) => store.Register(body));
		app.MapPost("/login", (LoginBody body) => store.Login(body));
		app.MapPost("/reset-password", (EmailBody body) => store.ResetPassword(body.Email));
		app.MapPost("/email", (HttpRequest request, EmailBody body) => store.Signed(request, user => store.ChangeEmail(user, body.Email)));
		app.MapPost("/password", (HttpRequest request, PasswordBody body) => store.Signed(request, user => store.ChangePassword(user, body.Password)));
		app.MapPost("/referral-code", (HttpRequest request, CodeBody body) => store.Signed(request, user => store.SetReferralCode(user, body.Code)));
		app.MapGet("/user", (HttpRequest request) => store.Signed(request, user => Results.Ok(new { user = Store.View(user) })));
		app.MapGet("/products", (HttpRequest request) => store.Signed(request, _ => Results.Ok(new { products = store.Products.Select(Store.View) })));
		app.MapGet("/payment-systems", (HttpRequest request) => store.Signed(request, _ => Results.Ok(new { paymentSystems = Store.PaymentSystems })));
		app.MapPost("/buy", (HttpRequest request, BuyBody body) => store.Signed(request, user => store.Buy(user, body)));
		app.MapPost("/activate-key", (HttpRequest request, KeyBody body) => store.Signed(request, user => store.ActivateKey(body.Key)));
		return app;
	}
}

public record RegisterBody(string Login, string Password, string? ReferralCode, string? Source);
public record LoginBody(string Login, string Password);
public record EmailBody(string Email);
public record PasswordBody(string Password);
public record CodeBody(string Code);
public record BuyBody(int PriceId, int Quantity, bool UseBonuses, int? PaymentSystemId);
public record KeyBody(string Key);
