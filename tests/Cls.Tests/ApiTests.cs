using System.Net;
using System.Net.Sockets;
using Cls.Any;
using static Cls.Dictionary;

namespace Cls.Tests;

/// <summary>CApi against stubs/ApiServer on 127.0.0.1.</summary>
[Collection(ApiCollection.Name)]
public class ApiTests(ApiServerFixture server)
{
	/// <summary>
	/// CApi sends the password already hashed, so the tests pass Md5 values as the password.
	/// </summary>
	private static readonly string Password = Functions.Md5("password1");

	/// <summary>
	/// All tests in the collection share one in-memory server, so every test needs its own login.
	/// </summary>
	private static string NewLogin() => "u" + Guid.NewGuid().ToString("N")[..10];

	private static async Task<CApi> SignUp(string login, string? referralCode = null)
	{
		var api = new CApi(EServer.Global);
		var registration = await api.Registration(login, Password, referralCode, "test");
		Assert.True(registration.Success, registration.ErrorText);
		api.Session = registration.Session;
		return api;
	}

	[Fact]
	public async Task Registration_login_and_user()
	{
		var login = NewLogin();
		var api = await SignUp(login);
		var user = await api.GetUser();
		Assert.True(user.Success);
		Assert.Equal(login, user.User.Username);
		// Registering with the first user's code checks that a known referral code is accepted.
		Assert.True((await SignUp(NewLogin(), user.User.ReferralCode)).Session != "");

		var taken = await new CApi(EServer.Global).Registration(login, Password, null, "");
		Assert.False(taken.Success);
		Assert.Equal("Логин уже занят", taken.ErrorText);

		var wrong = await new CApi(EServer.Global).Login(login, Functions.Md5("password2"));
		Assert.False(wrong.Success);
		Assert.Equal("Неверный логин или пароль", wrong.ErrorText);

		var right = await new CApi(EServer.Global).Login(login, Password);
		Assert.True(right.Success);
		Assert.Equal("", right.ErrorText);
		Assert.Equal(login, (await new CApi(EServer.Global) { Session = right.Session }.GetUser()).User.Username);
	}

	[Fact]
	public async Task Calls_without_a_valid_session_are_refused()
	{
		foreach (var session in new[] { "", "no-such-session" })
		{
			var user = await new CApi(EServer.Global) { Session = session }.GetUser();
			Assert.False(user.Success);
			Assert.Equal("Требуется вход в аккаунт", user.ErrorText);
		}
	}

	[Fact]
	public async Task Email_password_reset_and_referral_code()
	{
		var login = NewLogin();
		var api = await SignUp(login);
		var email = login + "@mail.example";
		Assert.True((await api.ChangeEmail(email)).Success);

		var newPassword = Functions.Md5("password2");
		Assert.True((await api.ChangePassword(newPassword)).Success);
		Assert.False((await new CApi(EServer.Global).Login(login, Password)).Success);
		Assert.True((await new CApi(EServer.Global).Login(login, newPassword)).Success);

		// The reset sets a temporary password (mailed to the console), so the current one stops working.
		Assert.True((await new CApi(EServer.Global).ResetPassword(email)).Success);
		// The temporary password is only printed to the console, so the test can only check that
		// the old one stopped working.
		Assert.False((await new CApi(EServer.Global).Login(login, newPassword)).Success);

		// Six upper-case hex characters match the server's 3 to 6 letters and digits. A random
		// code avoids "code taken" from other tests.
		var code = Guid.NewGuid().ToString("N")[..6].ToUpperInvariant();
		Assert.True((await api.SetReferralCode(code)).Success);
		var user = (await api.GetUser()).User;
		Assert.Equal(email, user.Email);
		Assert.Equal(code, user.ReferralCode);
	}

	[Fact]
	public async Task Products_and_payment_systems()
	{
		var api = await SignUp(NewLogin());
		var products = await api.GetProducts();
		Assert.True(products.Success);
		Assert.Single(products.Products, p => p.FromReseller);
		var basic = products.Products.Single(p => p.Id == 1);
		Assert.Equal("Galberia Basic", basic.NameRu);
		Assert.False(string.IsNullOrEmpty(basic.Instruction));
		Assert.Contains(basic.Prices!, p => p.Id == 12 && p.Amount == 900 && p.Currency == "₽" && p.Duration == 30);
		Assert.Contains(basic.Media!, m => m.Type == "video" && m.Url.EndsWith(".mp4") && m.Thumbnail != "");

		var systems = await api.GetPaymentSystems();
		Assert.True(systems.Success);
		Assert.All(systems.PaymentSystems, s => Assert.True(s.id > 0 && s.name != "" && s.name_en != ""));
		Assert.NotEmpty(systems.PaymentSystems);
	}

	[Fact]
	public async Task Buy_paid_free_by_bonuses_insufficient_and_reseller()
	{
		var login = NewLogin();
		var api = await SignUp(login);
		var system = (await api.GetPaymentSystems()).PaymentSystems[0];
		var paid = await api.Buy(new CCartItem(12, 1), false, system);
		Assert.True(paid.Success, paid.ErrorText);
		Assert.False(paid.BuyResult.IsFree);
		Assert.StartsWith("https://", paid.BuyResult.PaymentUrl);

		// Price 12 costs 900, so 1000 − 900 leaves 100. The second try has 100 < 900 and no
		// payment system, which gives insufficient_balance.
		server.Store.SetUser(login, 1000, false);
		var free = await api.Buy(new CCartItem(12, 1), true, null);
		Assert.True(free.BuyResult.IsFree);
		Assert.Equal(100, (await api.GetUser()).User.Balance);
		var insufficient = await api.Buy(new CCartItem(12, 1), true, null);
		Assert.False(insufficient.Success);
		Assert.Equal("insufficient_balance", insufficient.ErrorText);

		server.Store.SetUser(login, 0, true);
		// This assumes price 31 belongs to the catalogue's reseller product, whose seller URL is
		// returned unchanged.
		var reseller = await api.Buy(new CCartItem(31, 1), false, null);
		Assert.False(reseller.BuyResult.IsFree);
		Assert.Equal("https://seller.galberia.example/partner", reseller.BuyResult.PaymentUrl);
	}

	[Fact]
	public async Task Activate_key_refuses_unknown_keys_and_accepts_a_key_once()
	{
		var api = await SignUp(NewLogin());
		Assert.Equal("Ключ недействителен", (await api.ActivateKey("NO-SUCH-KEY")).ErrorText);

		server.Store.AddKey("TEST-KEY-1", 2);
		var activated = await api.ActivateKey("TEST-KEY-1");
		Assert.True(activated.Success);
		Assert.Equal(2, activated.Product.Id);
		Assert.False((await api.ActivateKey("TEST-KEY-1")).Success);
	}

	[Fact]
	public async Task Ping_base_url_override_and_unreachable_server()
	{
		// The override replaces the URL for every EServer, China included.
		Assert.Equal(server.Url, CApi.GetBaseUrl(EServer.China));
		var ping = await CApi.ServerPing(EServer.Global);
		Assert.True(ping.IsSuccess);
		Assert.InRange(ping.Response.Ping, 0, 10000);

		// A closed port refuses the connection at once, so the failure comes back fast.
		Environment.SetEnvironmentVariable(CApi.BaseUrlVariable, $"http://127.0.0.1:{ApiServerFixture.ClosedPort()}/");
		try
		{
			var failed = await CApi.ServerPing(EServer.Global);
			Assert.False(failed.IsSuccess);
			Assert.NotNull(failed.Error);
			var login = await new CApi(EServer.Global).Login("nobody", Password);
			Assert.False(login.Success);
			Assert.Equal("Нет связи с сервером", login.ErrorText);
		}
		finally
		{
			// The fixture's URL is restored so later tests in this collection reach the server
			// again.
			Environment.SetEnvironmentVariable(CApi.BaseUrlVariable, server.Url);
		}
	}

	[Fact]
	public async Task ClearRequestList_cancels_a_running_request()
	{
		// A listener that takes the connection and never answers.
		var listener = new TcpListener(IPAddress.Loopback, 0);
		listener.Start();
		Environment.SetEnvironmentVariable(CApi.BaseUrlVariable, $"http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}/");
		try
		{
			var api = new CApi(EServer.Global);
			var pending = api.GetUser();
			// Waiting for the accept means the request is in flight when ClearRequestList runs.
			using var connection = await listener.AcceptTcpClientAsync();
			api.ClearRequestList();
			// The timeout turns a failed cancellation into a test failure instead of a hang.
			var result = await pending.WaitAsync(TimeSpan.FromSeconds(5));
			Assert.False(result.Success);
			Assert.Equal("Запрос отменён", result.ErrorText);
		}
		finally
		{
			listener.Stop();
			Environment.SetEnvironmentVariable(CApi.BaseUrlVariable, server.Url);
		}
	}
}
