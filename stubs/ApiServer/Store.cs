using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace ApiServer;

public class User
{
	public int Id { get; init; }
	public string Login { get; init; } = "";
	public string PasswordMd5 { get; set; } = "";
	public string Email { get; set; } = "";
	public double Balance { get; set; }
	public bool FromReseller { get; set; }
	public string ReferralCode { get; set; } = "";
	public string? ReferredBy { get; init; }
	public string? Source { get; init; }
}

public record Price(int Id, double Amount, string Currency, long Duration);
public record Media(string Type, string Url, string Thumbnail);
public record Product(int Id, string NameRu, List<Price> Prices, List<Media> Media, bool FromReseller, string? Instruction, string? SellerUrl);
public record PaymentSystem(int Id, string Name, string Name_en);

/// <summary>Everything the server knows, in memory; one lock around each request's work.</summary>
public class Store
{
	public static readonly PaymentSystem[] PaymentSystems = { new(1, "Банковская карта", "Bank card"), new(2, "СБП", "Faster Payments") };

	public List<Product> Products { get; } = LoadProducts();

	private readonly object sync = new();
	private readonly List<User> users = new();
	private readonly Dictionary<string, User> sessions = new();
	private readonly Dictionary<string, int> keys = new();

	/// <summary>For tests hosting the server in-process only (no endpoint calls it): a key that gives the product once.</summary>
	public void AddKey(string key, int productId)
	{
		lock (sync)
		{
			keys[key] = productId;
		}
	}

	/// <summary>For tests hosting the server in-process only (no endpoint calls it): a user's bonus balance and reseller flag.</summary>
	public void SetUser(string login, double balance, bool fromReseller)
	{
		lock (sync)
		{
			var user = users.Single(u => Same(u.Login, login));
			user.Balance = balance;
			user.FromReseller = fromReseller;
		}
	}

	/// <summary>Runs action for the user of the request's bearer session, or refuses the request.</summary>
	public IResult Signed(HttpRequest request, Func<User, IResult> action)
	{
		var header = request.Headers.Authorization.ToString();
		lock (sync)
		{
			return header.StartsWith("Bearer ") && sessions.TryGetValue(header["Bearer ".Length..].Trim(), out var user)
				? action(user)
				: Error("Требуется вход в аккаунт", 401);
		}
	}

	public IResult Register(RegisterBody body)
	{
		lock (sync)
		{
			var login = body.Login?.Trim() ?? "";
			if (login == "" || string.IsNullOrEmpty(body.Password))
				return Error("Введите логин и пароль");
			if (users.Any(u => Same(u.Login, login)))
				return Error("Логин уже занят", 409);
			var referral = body.ReferralCode?.Trim().ToUpperInvariant();
			if (!string.IsNullOrEmpty(referral) && !users.Any(u => u.ReferralCode == referral))
				return Error("Реферальный код не найден");

			var user = new User
			{
				Id = users.Count + 1, Login = login, PasswordMd5 = body.Password.ToLowerInvariant(),
				ReferralCode = NewReferralCode(), ReferredBy = string.IsNullOrEmpty(referral) ? null : referral, Source = body.Source
			};
			users.Add(user);
			return Results.Ok(new { session = NewSession(user) });
		}
	}

	public IResult Login(LoginBody body)
	{
		lock (sync)
		{
			var user = users.FirstOrDefault(u => Same(u.Login, body.Login?.Trim()) && Same(u.PasswordMd5, body.Password));
			return user == null ? Error("Неверный логин или пароль", 401) : Results.Ok(new { session = NewSession(user) });
		}
	}

	/// <summary>Sets a random temporary password and "mails" it: the letter goes to the console.</summary>
	public IResult ResetPassword(string? email)
	{
		lock (sync)
		{
			var user = string.IsNullOrWhiteSpace(email) ? null : users.FirstOrDefault(u => Same(u.Email, email.Trim()));
			if (user == null)
				return Error("Пользователь с таким Email не найден", 404);

			var password = RandomNumberGenerator.GetString("abcdefghijkmnpqrstuvwxyzABCDEFGHJKLMNPQRSTUVWXYZ23456789", 10);
			user.PasswordMd5 = Md5(password);
			Console.WriteLine($"[mail] To: {user.Email}\n[mail] Subject: Временный пароль\n[mail] {user.Login}, ваш временный пароль: {password}");
			return Results.Ok(new { });
		}
	}

	public IResult ChangeEmail(User user, string? email)
	{
		email = email?.Trim() ?? "";
		if (!Regex.IsMatch(email, @"^[^@\s]+@[^@\s]+\.[^@\s]+$"))
			return Error("Неправильный формат Email");
		if (users.Any(u => u != user && Same(u.Email, email)))
			return Error("Этот Email уже привязан к другому аккаунту", 409);
		user.Email = email;
		return Results.Ok(new { });
	}

	public IResult ChangePassword(User user, string? passwordMd5)
	{
		if (string.IsNullOrEmpty(passwordMd5))
			return Error("Введите пароль");
		user.PasswordMd5 = passwordMd5.ToLowerInvariant();
		return Results.Ok(new { });
	}

	public IResult SetReferralCode(User user, string? code)
	{
		code = code?.Trim().ToUpperInvariant() ?? "";
		if (!Regex.IsMatch(code, "^[A-Z0-9]{3,6}$"))
			return Error("Код: от 3 до 6 латинских букв и цифр");
		if (users.Any(u => u != user && u.ReferralCode == code))
			return Error("Этот код уже занят", 409);
		user.ReferralCode = code;
		return Results.Ok(new { });
	}

	/// <summary>Failures answer the error codes the launcher's checkout maps (price_not_found, insufficient_balance, …).</summary>
	public IResult Buy(User user, BuyBody body)
	{
		var product = Products.FirstOrDefault(p => p.Prices.Any(x => x.Id == body.PriceId));
		if (product == null)
			return Error("price_not_found", 404);
		if (user.FromReseller && product.FromReseller)
			return Results.Ok(new { buyResult = new { isFree = false, paymentUrl = product.SellerUrl } });

		var total = product.Prices.First(x => x.Id == body.PriceId).Amount * Math.Max(1, body.Quantity);
		if (body.UseBonuses && user.Balance >= total)
		{
			user.Balance -= total;
			return Results.Ok(new { buyResult = new { isFree = true, paymentUrl = "" } });
		}

		if (body.PaymentSystemId == null)
			return Error(body.UseBonuses ? "insufficient_balance" : "payment_system_unavailable");
		if (PaymentSystems.All(s => s.Id != body.PaymentSystemId))
			return Error("payment_system_unavailable");

		var due = body.UseBonuses ? total - user.Balance : total;
		var url = $"https://pay.galberia.example/order/{Guid.NewGuid():N}?system={body.PaymentSystemId}&amount={due.ToString(CultureInfo.InvariantCulture)}";
		return Results.Ok(new { buyResult = new { isFree = false, paymentUrl = url } });
	}

	/// <summary>A key is accepted once, then forgotten.</summary>
	public IResult ActivateKey(string? key)
	{
		return key != null && keys.Remove(key.Trim(), out var productId)
			? Results.Ok(new { product = View(Products.Single(p => p.Id == productId)) })
			: Error("Ключ недействителен", 404);
	}

	public static object View(User user) =>
		new { id = user.Id, username = user.Login, email = user.Email, balance = user.Balance, fromReseller = user.FromReseller, referralCode = user.ReferralCode };

	/// <summary>The product as the launcher sees it: without the seller's URL.</summary>
	public static object View(Product p) =>
		new { id = p.Id, nameRu = p.NameRu, prices = p.Prices, media = p.Media, fromReseller = p.FromReseller, instruction = p.Instruction };

	private string NewSession(User user)
	{
		var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(24)).ToLowerInvariant();
		sessions[token] = user;
		return token;
	}

	private string NewReferralCode()
	{
		string code;
		do
		{
			code = RandomNumberGenerator.GetString("ABCDEFGHJKLMNPQRSTUVWXYZ23456789", 6);
		}
		while (users.Any(u => u.ReferralCode == code));
		return code;
	}

	private static IResult Error(string text, int status = 400) => Results.Json(new { error = text }, statusCode: status);

	private static bool Same(string? a, string? b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

	private static string Md5(string text) => Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(text))).ToLowerInvariant();

	private static List<Product> LoadProducts()
	{
		using var stream = typeof(Store).Assembly.GetManifestResourceStream("ApiServer.products.json")!;
		return JsonSerializer.Deserialize<List<Product>>(stream, new JsonSerializerOptions(JsonSerializerDefaults.Web))!;
	}
}
