/*
 * Tests the launcher end to end against the stub patch server. The static constructor fills a
 * temporary folder with one file each under file, devfile and launcher, starts the server on a
 * free loopback port, and exports its URL and a test flag as environment variables. Every update
 * test points Online.Dir at a fresh empty folder first, because that static is shared between
 * tests. Each run then writes the signing key and runs a PatchForm to completion.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Threading;
using System.Windows.Forms;
using Xunit;

// Os testes correm o lançador contra o servidor substituto, numa porta livre de 127.0.0.1.
public class LancadorTestes
{
	static readonly string Servido = Pasta();
	static readonly string Chave = Path.Combine(Servido, "chave.xml");
	/// <summary>
	/// Climbs four directories from the test output folder to the stubs folder to read the private
	/// key.
	/// </summary>
	static readonly string Privada = File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs/chave_privada.xml"));

	static LancadorTestes()
	{
		Escreve("file/client.swf", "cliente");
		Escreve("file/RotMG_Solderen_Game.exe", "jogo");
		Escreve("devfile/client_dev.swf", "dev");
		Escreve("launcher/RotMG_Solderen.exe", "outro lançador");
		// Binding to port 0 lets the system pick a free port; it is read back and released so the
		// patch server can listen on it.
		var livre = new TcpListener(IPAddress.Loopback, 0);
		livre.Start();
		string url = "http://127.0.0.1:" + ((IPEndPoint)livre.LocalEndpoint).Port + "/patch/";
		livre.Stop();
		PatchServer.Start(Servido, url, Chave);
		Environment.SetEnvironmentVariable("SOLDEREN_SERVIDOR", url);
		Environment.SetEnvironmentVariable("SOLDEREN_TESTE", "1");
	}

	static string Pasta()
	{
		string dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
		Directory.CreateDirectory(dir);
		return dir;
	}

	static void Escreve(string nome, string texto)
	{
		string path = Path.Combine(Servido, nome);
		Directory.CreateDirectory(Path.GetDirectoryName(path));
		File.WriteAllText(path, texto);
	}

	static string Instalado(string nome) { return Path.Combine(Online.Dir, nome); }

	static PatchForm Atualiza(bool dev, string chave)
	{
		// The server reads this key file on every manifest.sig request, so writing it here chooses
		// which key signs this run's manifest.
		File.WriteAllText(Chave, chave);
		var form = new PatchForm(dev);
		Application.Run(form);
		return form;
	}

	[Fact]
	public void AtualizaOJogoEOClienteDeDesenvolvimento()
	{
		Online.Dir = Pasta();
		File.WriteAllText(Instalado("client_dev.swf"), "antigo");
		Assert.Null(Atualiza(false, Privada).RestartWith);
		foreach (string nome in new[] { "client.swf", "RotMG_Solderen_Game.exe" })
			Assert.Equal(Online.Sha256(Path.Combine(Servido, "file", nome)), Online.Sha256(Instalado(nome)));
		// A non-dev run is expected to delete the older dev client instead of updating it.
		Assert.False(File.Exists(Instalado("client_dev.swf")));
		Assert.True(Online.GameInstalled());

		Atualiza(true, Privada);
		Assert.Equal("dev", File.ReadAllText(Instalado("client_dev.swf")));
	}

	[Fact]
	public void RecusaUmaListaAssinadaComOutraChave()
	{
		Online.Dir = Pasta();
		// A freshly generated key signs the manifest, so the launcher should reject it and install
		// nothing.
		string outra = new RSACryptoServiceProvider(2048).ToXmlString(true);
		Atualiza(false, outra);
		Assert.Empty(Directory.GetFiles(Online.Dir));
		Assert.Throws<Exception>(() => Online.FetchManifest());
	}

	[Fact]
	public void UmaDescargaCorrompidaNaoSubstituiOFicheiro()
	{
		Online.Dir = Pasta();
		File.WriteAllText(Instalado("client.swf"), "antigo");
		// An all-zero hash cannot match the served bytes, so Fetch must throw.
		var e = new Online.Entry { Kind = "file", Name = "client.swf", Sha = new string('0', 64) };
		Assert.Throws<Exception>(() => Online.Fetch(e, Instalado("client.swf"), null));
		// Only the old file may remain, with no partial or temporary copy left beside it.
		Assert.Equal(new[] { Instalado("client.swf") }, Directory.GetFiles(Online.Dir));
		Assert.Equal("antigo", File.ReadAllText(Instalado("client.swf")));
	}

	[Fact]
	public void OServidorLocalSoContaComAlguemAEscutar()
	{
		var servidor = new TcpListener(IPAddress.Loopback, 8888);
		servidor.Start();
		Assert.True(PatchForm.LocalServerRunning());
		servidor.Stop();
		Assert.False(PatchForm.LocalServerRunning());
	}

	[Fact]
	public void ORegistoRecomecaPassadosDuzentosMilBytes()
	{
		Online.Dir = Pasta();
		// At exactly 200000 bytes the log still appends, and the next write starts a new log under
		// 100 bytes.
		File.WriteAllBytes(Instalado("lancador.log"), new byte[200000]);
		Online.Log("ainda acrescenta");
		Assert.True(new FileInfo(Instalado("lancador.log")).Length > 200000);
		Online.Log("recomeça");
		Assert.True(new FileInfo(Instalado("lancador.log")).Length < 100);
	}

	[Fact]
	public void SemEscritaAoLadoDoLancadorUsaOsDadosLocais()
	{
		string pasta = Pasta(), dados = Pasta();
		string exe = Path.Combine(pasta, "RotMG_Solderen.exe");
		string instalado = Path.Combine(dados, "RotMG_Solderen");
		File.Copy(typeof(Online).Assembly.Location, exe);
		File.WriteAllText(Path.Combine(pasta, "Jogo"), "");
		var info = new ProcessStartInfo("mono", "\"" + exe + "\"") { UseShellExecute = false };
		info.EnvironmentVariables["XDG_DATA_HOME"] = dados;
		using (var p = Process.Start(info))
		{
			// Polls up to 100 times at 100 ms intervals, about ten seconds in all, for the
			// launcher to create its data folder under XDG_DATA_HOME.
			for (int i = 0; i < 100 && !Directory.Exists(instalado); i++) Thread.Sleep(100);
			p.Kill();
		}
		Assert.True(Directory.Exists(instalado));
	}
}
