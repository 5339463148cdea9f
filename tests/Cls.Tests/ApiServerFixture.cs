using System.Net;
using System.Net.Sockets;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;

namespace Cls.Tests;

/// <summary>
/// stubs/ApiServer hosted in-process on a free 127.0.0.1 port, with GALBERIA_API_URL pointing at
/// it. The variable is process-wide, so this collection runs alone, after the parallel ones.
/// </summary>
public sealed class ApiServerFixture : IAsyncLifetime
{
	private WebApplication app = null!;

	public string Url { get; private set; } = "";
	public ApiServer.Store Store => app.Services.GetRequiredService<ApiServer.Store>();

	public async Task InitializeAsync()
	{
		app = ApiServer.Program.Build(["--urls", "http://127.0.0.1:0"]);
		await app.StartAsync();
		Url = app.Urls.First() + "/";
		Environment.SetEnvironmentVariable(CApi.BaseUrlVariable, Url);
	}

	public async Task DisposeAsync()
	{
		Environment.SetEnvironmentVariable(CApi.BaseUrlVariable, null);
		await app.DisposeAsync();
	}

	/// <summary>A 127.0.0.1 port nothing listens on.</summary>
	public static int ClosedPort()
	{
		var listener = new TcpListener(IPAddress.Loopback, 0);
		listener.Start();
		var port = ((IPEndPoint)listener.LocalEndpoint).Port;
		listener.Stop();
		return port;
	}
}

[CollectionDefinition(Name, DisableParallelization = true)]
public class ApiCollection : ICollectionFixture<ApiServerFixture>
{
	public const string Name = "ApiServer";
}
