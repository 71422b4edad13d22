// Тесты лаунчера: сцена примера против заглушки GitHub (stubs/github) на локальном HttpListener
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using TMPro;
using UnityEngine;
using Xunit;

public class LauncherTests : IDisposable
{
    /// <summary>
    /// The field is static, so one server is started for the whole class. The path climbs from the
    /// test binary's folder back to the stub site.
    /// </summary>
    static readonly string github = Serve(Path.GetFullPath("../../../../stubs/github"));
    /// <summary>
    /// xUnit makes a new instance per test, so each test gets its own temporary root. Install puts
    /// games directly under it, two levels above dataPath.
    /// </summary>
    readonly string root = Directory.CreateTempSubdirectory().FullName;
    readonly string saved;
    readonly StringWriter log = new StringWriter();

    public LauncherTests()
    {
        Application.dataPath = root + "/Launcher/Launcher_Data";
        saved = Application.dataPath + "/version.txt";
        // Capturing the console turns Debug output and OpenURL into text that the tests can search
        // with Contains.
        Console.SetOut(log);
    }

    public void Dispose() => Directory.Delete(root, true);

    // Свободный адрес на этой машине
    static string Address()
    {
        // Port 0 lets the system pick a free port. The listener is stopped right away, so the
        // address stays free for HttpListener, or, in the offline test, refuses connections.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var address = "http://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port + "/";
        listener.Stop();
        return address;
    }

    static string Serve(string folder)
    {
        var listener = new HttpListener();
        var address = Address();
        listener.Prefixes.Add(address);
        listener.Start();
        Task.Run(async () =>
        {
            while (true)
            {
                var context = await listener.GetContextAsync();
                // The URL path maps straight onto the folder, so a path with no file behind it
                // gets a 404. The Networking stub reports that as "HTTP/1.1 404 Not Found".
                var file = folder + context.Request.Url.AbsolutePath;
                if (file.EndsWith(".zip"))
                    await Task.Delay(500); // загрузка идёт дольше кадров
                if (File.Exists(file))
                    context.Response.Close(File.ReadAllBytes(file), false);
                else
                {
                    context.Response.StatusCode = 404;
                    context.Response.Close();
                }
            }
        });
        return address;
    }

    static Scene Start(string address = null)
    {
        var scene = new Scene(address ?? github);
        // This runs until nothing waits, so every Start and every request of the first frames has
        // finished when the scene is returned.
        scene.loop.Run();
        return scene;
    }

    string Install(string version, string name = "The-Main-Game")
    {
        var game = Directory.CreateDirectory(root + "/" + name).FullName;
        // The version is written as given. The "1.2\n" below, with its trailing newline, still
        // counts as equal to the release 1.2.
        File.WriteAllText(game + "/version.txt", version);
        return game;
    }

    [Fact]
    public void GameListMakesAButtonPerGameThatSelectsIt()
    {
        var scene = Start();
        Assert.Equal(new[] { "The-Main-Game", "Second-Game" }, scene.Games().Select(Scene.Label));
        // The remote list is stored verbatim, with the version first and then the game names.
        Assert.Equal("1.0 The-Main-Game Second-Game\n", File.ReadAllText(saved));
        scene.Click("Second-Game");
        Assert.Equal("Second-Game", scene.updater.currentGame);
        // The two games' splash images differ in size, 32 against 64 pixels wide. The width
        // therefore shows which game's splash was loaded.
        Assert.Equal(32, scene.updater.splashImage.sprite.rect.width);
        scene.Click("The-Main-Game");
        Assert.Equal("The-Main-Game", scene.updater.currentGame);
    }

    [Fact]
    public void InstalledGameWithNewerReleaseOffersTheUpdate()
    {
        Install("1.1");
        var updater = Start().updater;
        Assert.Equal("Version: 1.1 Доступно новое обновление: 1.2", updater.version_txt.text);
        Assert.Equal("Главная игра лаунчера.", updater.description_txt.text);
        Assert.True(updater.updateButton.interactable && updater.playButton.interactable);
        Assert.Equal(Color.white, updater.updateButton.GetComponentInChildren<TextMeshProUGUI>().color);
        Assert.Equal(64, updater.splashImage.sprite.rect.width);
        Install("1.2\n");
        Assert.False(Start().updater.updateButton.interactable);
    }

    [Fact]
    public void UpdateReplacesTheGameWithTheLatestRelease()
    {
        File.WriteAllText(Install("1.1") + "/old.txt", "");
        var scene = Start();
        scene.Click("Update");
        var updater = scene.updater;
        Assert.Equal("100%", updater.progressText.text);
        Assert.Equal(100, updater.progressBar.value);
        Assert.False(updater.progressBar.gameObject.activeSelf || updater.progressText.gameObject.activeSelf);
        // old.txt is gone, so the update replaces the whole game folder instead of copying over
        // it.
        Assert.Equal(new[] { "The-Main-Game", "version.txt" }, Directory.GetFiles(root + "/The-Main-Game").Select(Path.GetFileName).Order());
        Assert.Equal("Version: 1.2", updater.version_txt.text);
        Assert.True(updater.playButton.interactable);
        Assert.False(updater.updateButton.interactable);
        Assert.Equal(Color.black, updater.updateButton.GetComponentInChildren<TextMeshProUGUI>().color);
        scene.Click("Second-Game");
        Assert.True(updater.updateButton.interactable);
        updater.releasesUrl = github + "missing/";
        Install("1.1");
        scene.Click("The-Main-Game");
        // Running the click on another task with a 10-second limit turns a hang into a failed
        // assertion. The failed release download leaves the installed 1.1 in place.
        Assert.True(Task.Run(() => scene.Click("Update")).Wait(10000));
        Assert.Equal("1.1", File.ReadAllText(root + "/The-Main-Game/version.txt"));
        updater.releasesUrl = github;
        scene.Click("The-Main-Game");
        Install("0.3", "Second-Game");
        // The update and the click on Second-Game sit in the same queue and run in one frame. The
        // download of the main game is delayed 500 ms, and it still lands in The-Main-Game while
        // Second-Game stays at 0.3.
        scene.loop.Post(_ => updater.StartUpdate(), null);
        Assert.True(Task.Run(() => scene.Click("Second-Game")).Wait(10000));
        Assert.Equal("0.3", File.ReadAllText(root + "/Second-Game/version.txt"));
        Assert.Equal("1.2", File.ReadAllText(root + "/The-Main-Game/version.txt"));
    }

    [Fact]
    public void PlayStartsTheGameAndEndsTheLauncher()
    {
        var game = Install("1.2") + "/The-Main-Game";
        File.WriteAllText(game, "#!/bin/sh\ntouch \"$0.started\"\n");
        // A read-and-execute Unix mode is needed for the script to start as the game.
        File.SetUnixFileMode(game, UnixFileMode.UserRead | UnixFileMode.UserExecute);
        // Click returns false because Play quits the loop. The script then runs as a separate
        // process, so its marker file is awaited for up to 5 seconds.
        Assert.False(Start().Click("Play"));
        Assert.True(SpinWait.SpinUntil(() => File.Exists(game + ".started"), 5000));
    }

    [Fact]
    public void SiteButtonOpensItsAddress()
    {
        Start().Click("Site");
        // The site address reaches the log through the OpenURL stub.
        Assert.Contains("OpenURL: https://www.example.com", log.ToString());
    }

    [Fact]
    public void WithoutConnectionOnlyTheSavedListIsShown()
    {
        var offline = Address();
        Install("1.1");
        // Nothing listens on the offline address, so the fetch fails. Without a saved list, no
        // game buttons are made, even with a game installed.
        Assert.Empty(Start(offline).Games());
        Assert.Contains("Error: Не удалось подключиться к интернету, и локальный файл версии отсутствует.", log.ToString());
        File.WriteAllText(saved, "0.9 Saved-Game");
        Assert.Equal(new[] { "Saved-Game" }, Start(offline).Games().Select(Scene.Label));
        Assert.Contains("Warning: Не удалось проверить обновление: Connection refused", log.ToString());
    }

    [Fact]
    public void SavedListIsReplacedOnlyByANewerRemoteList()
    {
        File.WriteAllText(saved, "2.0 Saved-Game");
        // The saved 2.0 beats the remote 1.0, and the saved file is left as it was.
        Assert.Equal(new[] { "Saved-Game" }, Start().Games().Select(Scene.Label));
        Assert.Equal("2.0 Saved-Game", File.ReadAllText(saved));
        File.WriteAllText(Directory.CreateDirectory(root + "/list/Velmeno-Game-launcher/main").FullName + "/version.txt", "10.0 New-Game");
        // 10.0 must beat 2.0. A string comparison would rank "10.0" lower, so this case checks
        // that versions are compared as numbers.
        Assert.Equal(new[] { "New-Game" }, Start(Serve(root + "/list")).Games().Select(Scene.Label));
    }

    [Fact]
    public void ExtractGamesOfALineWithNoGamesIsEmpty() => Assert.Equal("", GameFetcher.ExtractGames("1.0"));

    [Fact]
    public void GameNotInstalledWithoutSplashCannotBePlayed()
    {
        // The scene is built without Start so that rawUrl can point to a missing path before the
        // first Run, which is when the Start methods read it.
        var scene = new Scene(github);
        scene.updater.rawUrl = github + "missing/";
        scene.loop.Run();
        Assert.Equal("Игра не установлена или не удается определить её версию", scene.updater.version_txt.text);
        Assert.False(scene.updater.playButton.interactable);
        Assert.Null(scene.updater.splashImage.sprite);
        // The missing splash leaves sprite null and logs the 404 that the server returns.
        Assert.Contains("Error: Ошибка загрузки изображения: HTTP/1.1 404 Not Found", log.ToString());
    }
}
