using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Cls.Api.Responses;
using Cls.Enums;
using Cls.Errors;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RestSharp;

namespace Cls;

/// <summary>
/// The launcher's REST API client. Requests carry Session as a bearer token; JSON bodies go both
/// ways, and a refused request answers a 4xx status with {"error": "text"}. No call throws: a
/// failure comes back as Success false with ErrorText.
/// </summary>
public class CApi
{
	/// <summary>Overrides the base URL of every server (e.g. http://127.0.0.1:5080/).</summary>
	public const string BaseUrlVariable = "GALBERIA_API_URL";

	private static readonly TimeSpan timeout = TimeSpan.FromSeconds(15);

	private readonly RestClient client;
	private readonly List<CancellationTokenSource> requests = new();

	public Dictionary.EServer Server { get; }
	public string Session { get; set; } = "";

	public CApi(Dictionary.EServer server)
	{
		Server = server;
		client = new RestClient(new RestClientOptions(GetBaseUrl(server)) { Timeout = timeout });
	}

	public static string GetServerName(Dictionary.EServer server) => server switch
	{
		Dictionary.EServer.China => "China",
		Dictionary.EServer.GlobalMirror => "Global mirror",
		Dictionary.EServer.ChinaMirror => "China mirror",
		Dictionary.EServer.staging => "Staging",
		_ => "Global"
	};

	public static string GetBaseUrl(Dictionary.EServer server)
	{
		var overridden = Environment.GetEnvironmentVariable(BaseUrlVariable);
		if (!string.IsNullOrWhiteSpace(overridden))
		{
			return overridden.Trim();
		}

		return server switch
		{
			Dictionary.EServer.China => "https://cn.api.galberia.example/",
			Dictionary.EServer.GlobalMirror => "https://mirror.api.galberia.example/",
			Dictionary.EServer.ChinaMirror => "https://cn-mirror.api.galberia.example/",
			Dictionary.EServer.staging => "https://staging.api.galberia.example/",
			_ => "https://api.galberia.example/"
		};
	}

	/// <summary>Round trip of GET ping in ms; any failure comes back as a UError.</summary>
	public static async Task<UResponse<CServerPing>> ServerPing(Dictionary.EServer server)
	{
		try
		{
			using var pingClient = new RestClient(new RestClientOptions(GetBaseUrl(server)) { Timeout = TimeSpan.FromSeconds(10) });
			var watch = Stopwatch.StartNew();
			var response = await pingClient.ExecuteGetAsync(new RestRequest("ping"));
			watch.Stop();
			if (!response.IsSuccessful)
			{
				var message = $"Сервер {GetServerName(server)} не ответил на ping: {(int)response.StatusCode} {response.ErrorMessage}";
				Log.Add("CApi.ServerPing: " + message, ELogType.Warning);
				return new UResponse<CServerPing>(new UError(ERequestErrors.ServerApiError, message));
			}

			return new UResponse<CServerPing>(new CServerPing { Ping = watch.ElapsedMilliseconds });
		}
		catch (Exception ex)
		{
			Log.Add("CApi.ServerPing: исключение " + ex.Message, ELogType.Error);
			return new UResponse<CServerPing>(new UError(ERequestErrors.Exception, ex.Message));
		}
	}

	/// <summary>Cancels the requests still running (they answer Success false) and forgets them.</summary>
	public void ClearRequestList()
	{
		lock (requests)
		{
			foreach (var request in requests)
			{
				request.Cancel();
			}

			requests.Clear();
		}
	}

	public Task<Login> Login(string login, string passwordMd5) =>
		Send<Login>(Method.Post, "login", new { login, password = passwordMd5 });

	public Task<Registration> Registration(string login, string passwordMd5, string? referralCode, string registrSource) =>
		Send<Registration>(Method.Post, "register", new { login, password = passwordMd5, referralCode, source = registrSource });

	public Task<ResetPassword> ResetPassword(string email) =>
		Send<ResetPassword>(Method.Post, "reset-password", new { email });

	public Task<ChangeEmail> ChangeEmail(string email) =>
		Send<ChangeEmail>(Method.Post, "email", new { email });

	public Task<ChangePassword> ChangePassword(string passwordMd5) =>
		Send<ChangePassword>(Method.Post, "password", new { password = passwordMd5 });

	public Task<SetReferralCode> SetReferralCode(string code) =>
		Send<SetReferralCode>(Method.Post, "referral-code", new { code });

	public Task<GetUser> GetUser() => Send<GetUser>(Method.Get, "user");

	public Task<GetProducts> GetProducts() => Send<GetProducts>(Method.Get, "products");

	public Task<GetPaymentSystems> GetPaymentSystems() => Send<GetPaymentSystems>(Method.Get, "payment-systems");

	public Task<Buy> Buy(CCartItem item, bool useBonuses, CPaymentSystem? system) =>
		Send<Buy>(Method.Post, "buy", new { priceId = item.PriceId, quantity = item.Quantity, useBonuses, paymentSystemId = system?.id });

	public Task<ActivateKey> ActivateKey(string key) =>
		Send<ActivateKey>(Method.Post, "activate-key", new { key });

	private async Task<T> Send<T>(Method method, string resource, object? body = null, [CallerMemberName] string call = "")
		where T : ApiResponse, new()
	{
		var cancel = new CancellationTokenSource();
		lock (requests)
		{
			requests.Add(cancel);
		}

		string error, detail = "";
		try
		{
			var request = new RestRequest(resource, method);
			if (!string.IsNullOrEmpty(Session))
			{
				request.AddHeader("Authorization", "Bearer " + Session);
			}

			if (body != null)
			{
				request.AddStringBody(JsonConvert.SerializeObject(body), ContentType.Json);
			}

			var response = await client.ExecuteAsync(request, cancel.Token);
			if (response.IsSuccessful)
			{
				var result = JsonConvert.DeserializeObject<T>(response.Content ?? "") ?? throw new JsonException("пустой ответ");
				result.Success = true;
				result.ErrorText = "";
				return result;
			}

			if (cancel.IsCancellationRequested)
			{
				error = "Запрос отменён";
			}
			else if (response.StatusCode == 0)
			{
				error = "Нет связи с сервером";
				detail = response.ErrorMessage ?? "";
			}
			else
			{
				error = ServerError(response.Content) ?? $"Ошибка сервера ({(int)response.StatusCode})";
			}
		}
		catch (JsonException ex)
		{
			error = "Неверный ответ сервера";
			detail = ex.Message;
		}
		catch (Exception ex)
		{
			error = cancel.IsCancellationRequested ? "Запрос отменён" : "Нет связи с сервером";
			detail = ex.Message;
		}
		finally
		{
			lock (requests)
			{
				requests.Remove(cancel);
			}
		}

		Log.Add($"CApi.{call}: {error}{(detail == "" ? "" : ". " + detail)}", ELogType.Warning);
		return new T { ErrorText = error };
	}

	/// <summary>The text of a {"error": "..."} body, or null when the body is something else.</summary>
	private static string? ServerError(string? content)
	{
		try
		{
			return JObject.Parse(content ?? "")["error"]?.ToString();
		}
		catch (JsonException)
		{
			return null;
		}
	}
}
