/*
 * Hosts the store server's pages in a WebView2 and covers them with a two-language overlay
 * whenever they cannot be shown. It also relays messages from the page to this PC's devices: the
 * cash drawer, the customer display and the ticket printers. A failed main navigation goes through
 * NavigationCompleted and then to one of three outcomes: the server-update wait screen
 * (StartWaiting, WaitTickAsync), a network search for the same server at a new address
 * (RelocateAsync), or a problem message with Retry. A 5-second timer asks the server whether an
 * update is running, and a 1-second timer drives the wait screen while one is. navigationEpoch is
 * the shared generation counter: async work captures it and drops its result if a navigation, a
 * browser exit, a recreation or the close has bumped it since.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

namespace Evsaria.Poste;

/// <summary>
/// Fenêtre qui affiche le serveur Evsaria dans WebView2.
/// Raccourcis : F5 (recharger), F11 (plein écran / fenêtré), Ctrl+Maj+S (changer de serveur).
/// </summary>
public sealed partial class MainWindow : Window
{
	/// <summary>
	/// Current server choice. When discovery finds the same Authority at another URL, it is
	/// replaced and saved, and origin is rebuilt from it right after.
	/// </summary>
	private ServerChoice server;
	public bool SwitchRequested { get; private set; }
	/// <summary>
	/// Scheme, host and port that Same compares against. It must follow every change of server,
	/// otherwise page messages, certificate checks and navigations would be judged against the old
	/// address.
	/// </summary>
	private Uri origin;

	// Empêche deux recherches du serveur simultanées.
	private bool relocating;

	// Échecs de navigation d'affilée : au deuxième, un incident est enregistré.
	private int unreachable;

	private WebView2 web;
	private readonly Border overlay;
	private readonly TextBlock overlayText;
	private readonly TextBlock overlayAr;
	private CoreWebView2Environment? environment;
	// Vrai après une ouverture sur le profil de secours : l'avertissement n'est montré qu'une fois.
	private bool spareSession;
	private readonly TextBlock overlayTime;
	private readonly TextBlock overlayTimeAr;
	private readonly ProgressBar overlayBar;
	private readonly Button retry, other, keepWaiting, search;
	/// <summary>
	/// starting stops a second StartAsync from running; closed is set by OnClosed. initialized and
	/// browserExited together decide whether web.CoreWebView2 can be used as is or must be
	/// recreated first.
	/// </summary>
	private bool starting, closed, initialized, browserExited;
	/// <summary>
	/// Bumped on each same-origin main navigation start, on browser process exit, on recreation and
	/// on close. Handlers that await compare their captured copy and stay silent once it has moved.
	/// </summary>
	private long navigationEpoch;
	/// <summary>
	/// Id of the last main navigation accepted by NavigationStarting. NavigationCompleted ignores
	/// any other id, so a superseded navigation cannot overwrite the overlay; RecreateWebView
	/// resets it to 0.
	/// </summary>
	private ulong latestNavigationId;
	/// <summary>
	/// Discovery with a wait in milliseconds. RelocateAsync goes through this delegate, while
	/// WaitTickAsync calls Discovery.FindAsync directly.
	/// </summary>
	private Func<int, Task<List<FoundServer>>> discoverServers = t => Discovery.FindAsync(waitMs: t);

	private readonly Grid rootGrid;

	// Un démarrage bloqué de l'affichage est signalé au lieu de laisser une fenêtre vide.
	private readonly DispatcherTimer startupWatch = new() { Interval = TimeSpan.FromSeconds(30) };

	// Relevés pendant la mise à jour du serveur.
	private readonly DispatcherTimer watch;
	/// <summary>
	/// One-second heartbeat that runs only while waiting. StartWaiting starts it; Reconnect,
	/// StopWaitingAndSearchAsync and OnClosed stop it.
	/// </summary>
	private readonly DispatcherTimer tick;
	/// <summary>
	/// Last update reported in progress by the server, with the time it was seen. It is loaded from
	/// disk in the constructor and cleared once a reachable server reports none.
	/// </summary>
	private UpdateSeen seen;
	/// <summary>
	/// Time of the last save of seen, used to limit disk writes.
	/// </summary>
	private DateTime seenSaved;
	/// <summary>
	/// True while the update wait screen is shown. It makes WatchAsync return, swallows F5 and
	/// stops NavigationCompleted from replacing the wait screen with an error.
	/// </summary>
	private bool waiting;
	/// <summary>
	/// Set once waitLimit has passed. It switches to the longer text and shows the Keep waiting and
	/// Search buttons.
	/// </summary>
	private bool waitLonger;
	/// <summary>
	/// Shared by WatchAsync and WaitTickAsync so that at most one probe of the server runs at a
	/// time.
	/// </summary>
	private bool probing;
	private string? waitVersion;
	private DateTime waitOrigin;
	private DateTime waitLimit;
	/// <summary>
	/// One-second ticks counted since StartWaiting: every 5th tick probes the server and every 30th
	/// may also run discovery.
	/// </summary>
	private int waitTicks;
	private HttpClient http;
	/// <summary>
	/// URL the cached http client was built for; Http() compares it with server.Url to decide
	/// whether to rebuild.
	/// </summary>
	private string httpUrl;
	/// <summary>
	/// Customer display window; the Closed handler sets this back to null, so OuvrirAfficheur opens
	/// a new one.
	/// </summary>
	private Window afficheur;
	/// <summary>
	/// True while a print, probe or install owns the printer. It is released in the finally block
	/// only by the call that set ownsPrint.
	/// </summary>
	private bool ticketBusy;
	/// <summary>
	/// Results of print, probe and install requests keyed "type:id", each with the SHA-256 of the
	/// raw message. Remember keeps at most 128 by removing the first key the dictionary enumerates.
	/// </summary>
	private readonly Dictionary<string, (string Fingerprint, object Result)> ticketResults = [];
	/// <summary>
	/// Key of the job holding ticketBusy. A second request with the same key while busy is told it
	/// may have printed.
	/// </summary>
	private string activeTicketKey;
	private readonly PrinterSetupSession usbSetup = new();
	/// <summary>
	/// Blocks overlapping USB scans, USB installs and network search, check and install.
	/// </summary>
	private bool usbBusy;
	private readonly NetworkPrinterSession networkSetup = new();
	private CancellationTokenSource networkCheckCancellation;
	/// <summary>
	/// Scan id or install token of the running network operation. A cancel message only cancels
	/// when its scanId equals this.
	/// </summary>
	private string networkCheckId;
	/// <summary>
	/// Earliest times for the next network check and search, each kept one second apart.
	/// </summary>
	private DateTimeOffset nextNetworkCheck;
	private DateTimeOffset nextNetworkSearch;

	/// <summary>
	/// Builds the whole UI in code and wires the timers and events. The web view is only started
	/// from Loaded.
	/// </summary>
	public MainWindow(ServerChoice server)
	{
		this.server = server;
		origin = new Uri(server.Url);
		// L'offre vue avant un redémarrage du poste, pour reprendre l'attente d'une mise à jour du serveur.
		seen = MiseAJourServeur.Load(server);
		Title = "Evsaria NG";
		Width = 1280;
		Height = 800;
		WindowState = WindowState.Maximized;
		// L'affichage du serveur, sous un voile qui dit ce qui se passe quand il ne peut pas s'afficher.
		TextBlock Line(double size, FlowDirection direction = FlowDirection.LeftToRight) => new()
		{
			FontSize = size, FlowDirection = direction, TextWrapping = TextWrapping.Wrap,
			TextAlignment = TextAlignment.Center, Margin = new Thickness(0, 6, 0, 6),
		};
		// Buttons start collapsed; Buttons() decides which of them to show.
		Button Action(string text, RoutedEventHandler click)
		{
			var button = new Button { Content = text, Margin = new Thickness(6), Padding = new Thickness(14, 6, 14, 6), Visibility = Visibility.Collapsed };
			button.Click += click;
			return button;
		}
		overlayText = Line(20);
		overlayAr = Line(20, FlowDirection.RightToLeft);
		overlayBar = new ProgressBar { IsIndeterminate = true, Height = 6, Margin = new Thickness(0, 12, 0, 12) };
		overlayTime = Line(14);
		overlayTimeAr = Line(14, FlowDirection.RightToLeft);
		retry = Action("Réessayer · إعادة المحاولة", OnRetry);
		other = Action("Changer de serveur · تغيير الخادم", OnOtherServer);
		keepWaiting = Action("Continuer à attendre · مواصلة الانتظار", OnKeepWaiting);
		search = Action("Rechercher le serveur · البحث عن الخادم", OnSearch);
		// The only button visible from the start, so opening the server in the external browser is
		// offered on every overlay.
		var browser = Action("Ouvrir dans le navigateur · فتح في المتصفح", OnOpenBrowser);
		browser.Visibility = Visibility.Visible;
		var buttons = new WrapPanel { HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 12, 0, 0) };
		foreach (var button in new[] { retry, other, keepWaiting, search, browser }) buttons.Children.Add(button);
		var panel = new StackPanel { MaxWidth = 720, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(24) };
		foreach (var element in new UIElement[] { overlayText, overlayAr, overlayBar, overlayTime, overlayTimeAr, buttons }) panel.Children.Add(element);
		// The overlay is added after the web view in the grid, so it is drawn on top of it, and
		// its white background hides the page.
		overlay = new Border { Background = Brushes.White, Child = panel };
		web = new WebView2();
		rootGrid = new Grid();
		// Child order matters: RecreateWebView inserts the replacement at index 0 so that the
		// overlay stays above it.
		rootGrid.Children.Add(web);
		rootGrid.Children.Add(overlay);
		Content = rootGrid;

		// Relevé de l'état du serveur toutes les cinq secondes ; pendant une attente, un battement par seconde.
		watch = new DispatcherTimer { Interval = TimeSpan.FromSeconds(5) };
		watch.Tick += OnWatchTick;
		tick = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
		tick.Tick += OnWaitTick;
		startupWatch.Tick += OnStartupWatchTick;
		Loaded += OnLoaded;
		Closing += OnClosing;
		Closed += OnClosed;
		// Keys handles F5, F11 and Ctrl+Shift+S for the window.
		PreviewKeyDown += Keys;

		// Device platforms are internal settable properties; the constructor fills them with the
		// Windows implementations.
		UsbPrinterPlatform = new WindowsUsbPrinterPlatform();
		NetworkPrinterPlatform = new WindowsNetworkPrinterPlatform();
		NetworkPrinterDiscovery = new WindowsNetworkPrinterDiscovery();
	}

	// Client HTTP vers le serveur, recréé quand l'adresse change.
	private HttpClient Http()
	{
		// The client is reused while the URL is unchanged. After a change of server, the old one
		// is disposed and a new one is built on the next call.
		if (http is not null && httpUrl == server.Url) return http;
		http?.Dispose();
		// Instantané du choix : le certificat reconnu est celui du serveur de ce client.
		var choice = server;
		// A certificate is accepted when the platform reports no policy error, or when the
		// registered server Trusts the presented certificate.
		var handler = new HttpClientHandler
		{
			ServerCertificateCustomValidationCallback = (_, cert, _, errors) =>
				errors == System.Net.Security.SslPolicyErrors.None
				|| (cert is not null && choice.Trusts(cert)),
		};
		httpUrl = server.Url;
		return http = new HttpClient(handler)
		{
			BaseAddress = new Uri(server.Url),
			Timeout = TimeSpan.FromSeconds(4),
		};
	}

	// Distingue « serveur injoignable » de « pas de mise à jour en cours ». Un serveur qui ne sait pas
	// servir cette requête n'a pas de mise à jour en cours.
	private async Task<(bool Reachable, bool Known, string? InProgress)> ProbeAsync()
	{
		try
		{
			// Relative path resolved against BaseAddress.
			using var response = await Http().GetAsync("mises-a-jour/etat");
			// Any non-success status means the server answered but gave no state; WatchAsync then
			// treats it as no update running.
			if (!response.IsSuccessStatusCode) return (true, false, null);
			using var document = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
			// enCours must be a JSON string; if it is missing or of another kind, the result is
			// null, which means no update.
			var inProgress = document.RootElement.TryGetProperty("enCours", out var value)
				&& value.ValueKind == JsonValueKind.String ? value.GetString() : null;
			return (true, true, inProgress);
		}
		catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException or InvalidOperationException)
		{
			// Network error, timeout or unreadable JSON all mean unreachable.
			return (false, false, null);
		}
	}

	/// <summary>
	/// The saved sighting is used if MiseAJourServeur.Fresh accepts it. Otherwise, when the server
	/// address is this PC, the local state is asked. A result that MiseAJourServeur.Abandoned flags
	/// is dropped, so an update the operator gave up on no longer triggers waiting.
	/// </summary>
	private UpdateSeen? CurrentUpdate()
	{
		var detected = seen is not null && MiseAJourServeur.Fresh(seen) ? seen
			: MiseAJourServeur.IsThisPc(origin) ? MiseAJourServeur.Local() : null;
		return detected is null || MiseAJourServeur.Abandoned(detected) ? null : detected;
	}

	private async Task WatchAsync()
	{
		// While waiting, WaitTickAsync does the probing; a probe already running is not doubled.
		if (waiting || probing) return; // une attente gère ses propres relevés
		probing = true;
		try
		{
			var (reachable, known, inProgress) = await ProbeAsync();
			// During the await, a failed navigation may have started waiting; this method then
			// leaves the screen to that flow.
			if (waiting) return;
			if (!reachable)
			{
				// Unreachable with a known update leads to the wait screen. Unreachable without
				// one does nothing here, and NavigationCompleted reports the failure.
				if (CurrentUpdate() is { } u) StartWaiting(u);
				return;
			}

			// Serveur joignable sans mise à jour en cours : la mise à jour vue plus tôt est oubliée.
			if (!known || inProgress is null)
			{
				// Written only when something was stored, so a server without updates is not saved
				// every 5 seconds.
				if (seen is not null) { seen = null; MiseAJourServeur.Save(server, null); }
				return;
			}
			// The timestamp is refreshed on each poll, which keeps the sighting fresh while the
			// update runs.
			seen = new UpdateSeen(inProgress, DateTime.Now);
			// With polls every 5 seconds, roughly one poll in twelve writes to disk.
			if (DateTime.Now - seenSaved > TimeSpan.FromMinutes(1)) // enregistré au plus une fois par minute
			{
				MiseAJourServeur.Save(server, seen);
				seenSaved = DateTime.Now;
			}
		}
		finally { probing = false; }
	}

	private void StartWaiting(UpdateSeen u)
	{
		// A second call while waiting changes nothing, so the first sighting keeps its origin.
		if (waiting) return;
		waiting = true;
		waitLonger = false;
		waitTicks = 0;
		waitVersion = u.Version;
		// Un poste qui redémarre pendant la mise à jour reprend le décompte au lieu de repartir à zéro.
		waitOrigin = u.Origin <= DateTime.Now ? u.Origin : DateTime.Now;
		waitLimit = waitOrigin + MiseAJourServeur.MaxWait;
		ShowWaiting();
		tick.Start();
	}

	/// <summary>
	/// problem shows Retry and Change server and hides the progress bar and the elapsed time;
	/// longer shows Keep waiting and Search.
	/// </summary>
	private void Buttons(bool problem, bool longer)
	{
		retry.Visibility = other.Visibility = problem ? Visibility.Visible : Visibility.Collapsed;
		keepWaiting.Visibility = search.Visibility = longer ? Visibility.Visible : Visibility.Collapsed;
		overlayBar.Visibility = overlayTime.Visibility = overlayTimeAr.Visibility =
			problem ? Visibility.Collapsed : Visibility.Visible;
	}

	/// <summary>
	/// Rebuilds both texts from waitLonger and waitVersion. The bar stays indeterminate until the
	/// limit passes. Called at the start, when the limit passes and when the operator keeps
	/// waiting.
	/// </summary>
	private void ShowWaiting()
	{
		var version = waitVersion is null ? "" : " (version " + waitVersion + ")";
		var versionAr = waitVersion is null ? "" : " (الإصدار " + waitVersion + ")";
		if (waitLonger)
		{
			overlayText.Text = "La mise à jour de Evsaria" + version
				+ " prend plus de temps que prévu. Vous pouvez continuer à attendre : ce poste se reconnecte"
				+ " tout seul dès que le serveur répond. Si rien ne change, vérifiez que le PC principal est"
				+ " allumé, ou recherchez le serveur du magasin.";
			overlayAr.Text = "يستغرق تحديث دوليسوفت" + versionAr
				+ " وقتا أطول من المتوقع. يمكنك مواصلة الانتظار : يعيد هذا الجهاز الاتصال تلقائيا بمجرد أن"
				+ " يستجيب الخادم. إذا لم يتغير شيء، تأكد أن الحاسوب الرئيسي مشغّل، أو ابحث عن خادم المحل.";
		}
		else
		{
			overlayText.Text = "Mise à jour de Evsaria en cours" + version
				+ "… Evsaria redémarre tout seul dans quelques minutes. Ne fermez pas cette fenêtre.";
			overlayAr.Text = "تحديث دوليسوفت جارٍ" + versionAr
				+ "… سيعيد دوليسوفت التشغيل تلقائيا خلال بضع دقائق. لا تغلق هذه النافذة.";
		}
		Buttons(false, waitLonger);
		overlayBar.IsIndeterminate = !waitLonger;
		Elapsed();
		ShowOverlay();
	}

	/// <summary>
	/// Whole minutes are not capped at 59. Example: 75 s shows "1 min 15 s", and 3725 s shows "62
	/// min 05 s".
	/// </summary>
	private void Elapsed()
	{
		var g = DateTime.Now - waitOrigin;
		// Clamped when the clock has moved back before waitOrigin.
		if (g < TimeSpan.Zero) g = TimeSpan.Zero;
		var m = (int)g.TotalMinutes;
		var s = g.Seconds;
		overlayTime.Text = $"Temps écoulé : {m} min {s:00} s";
		overlayTimeAr.Text = $"الوقت المنقضي : {m} د {s:00} ث";
	}

	/// <summary>
	/// Each second it refreshes the clock and switches once to the longer text past the limit. On
	/// every fifth tick it probes, and on every thirtieth unreachable tick it checks whether the
	/// server moved.
	/// </summary>
	private async Task WaitTickAsync()
	{
		if (!waiting) return;
		Elapsed();
		// Only the first crossing redraws; OnKeepWaiting clears waitLonger to allow a new one.
		if (!waitLonger && DateTime.Now > waitLimit)
		{
			waitLonger = true;
			ShowWaiting();
		}
		// The counter always increments. If a probe is still running on tick 5, that tick is
		// skipped and the next probe comes at tick 10.
		if (++waitTicks % 5 != 0 || probing) return; // un relevé tous les cinq battements, jamais deux à la fois
		probing = true;
		try
		{
			// Any answer, even a non-success status, counts as the server being back.
			var reachable = (await ProbeAsync()).Reachable;
			// During the probe, the operator may have chosen Search, which already left wait mode.
			if (!waiting) return;
			if (reachable)
			{
				Reconnect();
				return;
			}
			// Un serveur peut avoir changé d'adresse pendant sa mise à jour : de temps à autre, on
			// vérifie que l'adresse enregistrée est toujours celle du serveur sur le réseau.
			if (waitTicks % 30 == 0 && server.Authority is not null)
			{
				List<FoundServer> found;
				// A 1.5-second discovery; a SocketException counts as nothing found.
				try { found = await Discovery.FindAsync(waitMs: 1500); }
				catch (SocketException) { found = []; }
				if (!waiting) return;
				// Same Authority at a different URL: the server is adopted, saved and reconnected
				// to. The same URL keeps the wait going.
				if (found.FirstOrDefault(f => f.Authority == server.Authority) is { } moved
					&& moved.Url != server.Url)
				{
					// Http() notices the new URL on its next call and rebuilds the client.
					server = new ServerChoice(moved.Name, moved.Url, moved.Authority);
					server.Save();
					origin = new Uri(server.Url);
					Reconnect();
				}
			}
		}
		finally { probing = false; }
	}

	/// <summary>
	/// Leaves wait mode and navigates. Buttons(true, false) prepares the overlay in case this
	/// navigation fails; NavigateToServer shows a message instead if the view is unusable.
	/// </summary>
	private void Reconnect()
	{
		waiting = false;
		waitLonger = false;
		tick.Stop();
		HideOverlay();
		Buttons(true, false);
		NavigateToServer();
	}

	/// <summary>
	/// Gives up on this update: Abandon makes CurrentUpdate ignore it, and the saved sighting is
	/// cleared in memory and on disk. It then searches the network, and reports the server
	/// unreachable only if nothing moved and no newer navigation started.
	/// </summary>
	private async Task StopWaitingAndSearchAsync()
	{
		waiting = false;
		waitLonger = false;
		tick.Stop();
		MiseAJourServeur.Abandon(new UpdateSeen(waitVersion, waitOrigin));
		seen = null;
		MiseAJourServeur.Save(server, null);
		Buttons(true, false);
		// Captured before the await, so that a navigation started meanwhile wins over this
		// message.
		var epoch = navigationEpoch;
		// RelocateAsync returns true only after moving to a new URL and navigating there.
		if (await RelocateAsync(epoch)) return;
		if (closed || epoch != navigationEpoch) return;
		ShowProblem(
			"Le serveur Evsaria ne répond pas. Vérifiez que le PC principal est allumé et que ce poste"
			+ " est sur la même box ou le même Wi-Fi, puis cliquez « Réessayer ».",
			"خادم دوليسوفت لا يستجيب. تأكد أن الحاسوب الرئيسي مشغّل وأن هذا الجهاز على نفس الموزّع"
			+ " أو نفس الواي فاي، ثم اضغط « إعادة المحاولة ».");
	}

	// À la fermeture, demande au serveur une sauvegarde, en attendant au plus 1,5 s.
	private void DemanderCopie()
	{
		// A one-off client with its own cookie container, so that cookies from the token request
		// go with the POST. Each request has 1.4 s, and the UI thread waits at most 1.5 s in
		// total.
		var url = server.Url;
		var choice = server;
		try
		{
			// Run on the thread pool so that its awaits do not need the UI thread blocked by Wait.
			Task.Run(async () =>
			{
				using var handler = new HttpClientHandler
				{
					CookieContainer = new System.Net.CookieContainer(),
					UseCookies = true,
					ServerCertificateCustomValidationCallback = (_, cert, _, errors) =>
						errors == System.Net.Security.SslPolicyErrors.None
						|| (cert is not null && choice.Trusts(cert)),
				};
				using var http = new HttpClient(handler)
				{
					BaseAddress = new Uri(url),
					Timeout = TimeSpan.FromMilliseconds(1400),
				};
				var csrf = await http.GetStringAsync("api/csrf");
				using var document = JsonDocument.Parse(csrf);
				using var request = new HttpRequestMessage(HttpMethod.Post, "api/backups/fermeture")
				{
					Content = new StringContent("{}", Encoding.UTF8, "application/json"),
				};
				// GetProperty throws if the token is absent. A failure before the deadline reaches
				// Wait as an AggregateException; if the deadline passes, Wait just returns false.
				request.Headers.Add("X-CSRF", document.RootElement.GetProperty("token").GetString());
				using var response = await http.SendAsync(request);
			}).Wait(TimeSpan.FromMilliseconds(1500));
		}
		catch (AggregateException)
		{
			// Best-effort : le serveur peut être déjà injoignable.
		}
	}

	private void HideOverlay()
	{
		overlay.Visibility = Visibility.Collapsed;
		web.Visibility = Visibility.Visible;
	}

	/// <summary>
	/// WebView2 draws in its own window above WPF content, so the page must be hidden for the
	/// overlay to show.
	/// </summary>
	private void ShowOverlay()
	{
		web.Visibility = Visibility.Hidden;
		overlay.Visibility = Visibility.Visible;
	}

	/// <summary>
	/// Error overlay: the progress bar is hidden and Retry and Change server are shown.
	/// </summary>
	private void ShowProblem(string text, string ar)
	{
		overlayText.Text = text;
		overlayAr.Text = ar;
		overlayBar.Visibility = Visibility.Collapsed;
		Buttons(true, false);
		ShowOverlay();
	}

	// Les pannes habituelles de WebView2, sans effacer une erreur de programmation ou une panne
	// matérielle, qui doivent continuer de remonter.
	private static bool WebFailure(Exception ex) => ex is COMException or IOException
		or UnauthorizedAccessException or ArgumentException or InvalidOperationException
		or NotSupportedException or DllNotFoundException or BadImageFormatException
		or System.Security.SecurityException;

	/// <summary>
	/// Marks the view unusable so that the next Retry goes through RecreateWebView. The code is
	/// printed in hex: an HResult of -2147024894 shows as 0x80070002.
	/// </summary>
	private void DisplayFailure(Exception ex)
	{
		initialized = false;
		browserExited = true;
		IncidentsPoste.Record("WebView2Initialisation", "affichage du poste",
			ex.Data["evsaria"] as string ?? $"{ex.GetType().Name} · 0x{ex.HResult:X8}");
		ShowProblem(
			$"L’affichage de Evsaria n’a pas pu démarrer (code 0x{ex.HResult:X8}). Réessayez ou ouvrez"
			+ " Evsaria dans le navigateur.",
			$"تعذر تشغيل عرض دوليسوفت (الرمز 0x{ex.HResult:X8}). أعد المحاولة أو افتح دوليسوفت في المتصفح.");
	}

	// Après une panne de processus, un objet WebView2 peut rester dans un état invalide : le contrôle
	// est retiré et remplacé par une instance neuve.
	private void RecreateWebView()
	{
		CancelNetworkPrinterCheck();
		navigationEpoch++;
		latestNavigationId = 0;
		rootGrid.Children.Remove(web);
		// Disposing a broken view can throw; the old control is already out of the tree.
		try { web.Dispose(); }
		catch (Exception ex) when (ex is InvalidOperationException or COMException) { }
		web = new WebView2();
		rootGrid.Children.Insert(0, web);
		environment = null;
		initialized = false;
		browserExited = false;
	}

	// Recharge la page, ou recrée l’affichage s’il n’est plus utilisable.
	private async Task RefreshAsync(bool reloadCurrent = false)
	{
		if (closed || starting) return;
		try
		{
			if (!initialized || browserExited || web.CoreWebView2 is null)
			{
				RecreateWebView();
				await StartAsync();
				return;
			}
			var overlayVisible = overlay.Visibility == Visibility.Visible;
			HideOverlay();
			if (reloadCurrent && !overlayVisible)
				web.CoreWebView2.Reload();
			else
				web.CoreWebView2.Navigate(server.Url);
		}
		catch (Exception ex) when (WebFailure(ex))
		{
			DisplayFailure(ex);
		}
	}

	/// <summary>
	/// Does not rebuild the view: an unusable one gets a message, and Retry goes through
	/// RefreshAsync to restart it.
	/// </summary>
	private void NavigateToServer()
	{
		if (closed) return;
		try
		{
			if (!initialized || browserExited || web.CoreWebView2 is null)
			{
				ShowProblem(
					"L’affichage doit être relancé. Cliquez sur Réessayer ou ouvrez le navigateur.",
					"يجب إعادة تشغيل العرض. اضغط إعادة المحاولة أو افتح المتصفح.");
				return;
			}
			HideOverlay();
			web.CoreWebView2.Navigate(server.Url);
		}
		catch (Exception ex) when (WebFailure(ex))
		{
			DisplayFailure(ex);
		}
	}

	// Serveur qui a quitté ou changé d'adresse pendant l'utilisation du bureau.
	// L'appelant doit poursuivre seulement s'il reste sur la même navigation.
	private async Task<bool> RelocateAsync(long? expectedEpoch = null)
	{
		var epoch = expectedEpoch ?? navigationEpoch;
		if (closed || epoch != navigationEpoch || server.Authority is null || relocating) return false;
		relocating = true;
		try
		{
			ShowProblem("Recherche du serveur du magasin sur le réseau…",
				"جارٍ البحث عن خادم المحل في الشبكة…");
			// Jusqu'à trois recherches : le serveur peut ne pas répondre à la première.
			for (var i = 0; i < 3; i++)
			{
				List<FoundServer> servers;
				try { servers = await discoverServers(2500); }
				catch (SocketException) { servers = []; }
				if (closed || epoch != navigationEpoch) return false;
				// The first found server with the same Authority is taken.
				if (servers.FirstOrDefault(f => f.Authority == server.Authority) is { } moved)
				{
					// Le même appareil, retrouvé sous une nouvelle adresse : on s'y reconnecte
					// sans redemander quoi que ce soit.
					if (moved.Url == server.Url) return false;
					server = new ServerChoice(moved.Name, moved.Url, moved.Authority);
					server.Save();
					origin = new Uri(server.Url);
					HideOverlay();
					NavigateToServer();
					return true;
				}
			}
			return false;
		}
		finally { relocating = false; }
	}

	/// <summary>
	/// startupWatch shows a slow-start message if this is still running after 30 s; finally stops
	/// it whether or not startup succeeded.
	/// </summary>
	private async Task StartAsync()
	{
		if (starting || closed) return;
		starting = true;
		startupWatch.Start();
		try
		{
			await InitializeWebAsync();
		}
		catch (Exception ex) when (WebFailure(ex))
		{
			DisplayFailure(ex);
		}
		finally
		{
			starting = false;
			startupWatch.Stop();
		}
	}

	private async Task InitializeWebAsync()
	{
		overlayText.Text = "Ouverture de Evsaria…";
		overlayAr.Text = "جارٍ فتح دوليسوفت…";
		overlay.Visibility = Visibility.Visible;

		CoreWebView2 core;
		try
		{
			var mainSession = Path.Combine(Program.DataFolder, "WebView2");
			// Opening is given the main and spare profile folders, a binding callback,
			// RecreateWebView to reset between attempts, the WebFailure filter, a preference for
			// the spare profile after an earlier spare opening, and a cancellation check for a
			// closed window.
			var opened = await DisplayRecovery.OpenAsync(
				mainSession,
				mainSession + "-secours",
				environment => web.EnsureCoreWebView2Async(environment),
				RecreateWebView,
				WebFailure,
				preferSpare: spareSession,
				cancelled: () => closed);
			environment = opened.Environment;
			// Any step other than "habituel" is recorded: "repare" under its own incident type,
			// and every other step under the spare-profile type.
			if (opened.Step != "habituel")
				IncidentsPoste.Record(opened.Step == "repare" ? "WebView2Repare" : "WebView2ProfilDeSecours",
					"affichage du poste", opened.Detail);
			// The warning is shown once per window, because spareSession stays true, and
			// preferSpare then sends later restarts straight to the spare profile.
			if (opened.Step == "secours" && !spareSession && !closed)
			{
				// Un seul rappel par ouverture : la relance automatique n'est pas un nouvel échec.
				spareSession = true;
				// Queued rather than shown inline, so that the modal box does not hold up the rest
				// of startup.
				Dispatcher.BeginInvoke(() =>
				{
					if (!closed) MessageBox.Show(this,
						"Evsaria s’est ouvert en affichage de secours, car l’affichage habituel"
						+ " n’a pas pu démarrer." + Environment.NewLine + Environment.NewLine
						+ "Reconnectez-vous pour travailler. Les paniers en attente et les réglages"
						+ " de ce poste ne sont pas perdus : ils reviendront au prochain lancement"
						+ " normal." + Environment.NewLine + Environment.NewLine
						+ "Pour revenir à l’affichage habituel : fermez toutes les fenêtres"
						+ " Evsaria puis rouvrez Evsaria, ou redémarrez ce PC."
						+ Environment.NewLine + Environment.NewLine
						+ "فُتح دوليسوفت بعرض احتياطي لأن العرض المعتاد لم يشتغل."
						+ Environment.NewLine + Environment.NewLine
						+ "سجّل الدخول من جديد للعمل. السلال المعلّقة وإعدادات"
						+ " هذا الجهاز لم تُفقد: ستعود عند التشغيل العادي القادم."
						+ Environment.NewLine + Environment.NewLine
						+ "للعودة إلى العرض المعتاد: أغلق كل نوافذ دوليسوفت ثم افتحه من جديد،"
						+ " أو أعد تشغيل الحاسوب.",
						"Evsaria NG", MessageBoxButton.OK, MessageBoxImage.Information);
				});
			}
		}
		catch (Microsoft.Web.WebView2.Core.WebView2RuntimeNotFoundException)
		{
			IncidentsPoste.Record("WebView2RuntimeNotFound", "démarrage du poste",
				"Composant Microsoft Edge WebView2 absent");
			// Sent without awaiting, so the missing-runtime message appears at once.
			_ = IncidentsPoste.SendAsync(Http());
			ShowProblem(
				"Le composant Microsoft Edge WebView2 manque sur ce poste. Installez « WebView2 Runtime »"
				+ " (gratuit, sur le site de Microsoft), puis relancez Evsaria.",
				"مكوّن Microsoft Edge WebView2 غير موجود في هذا الجهاز. ثبّت « WebView2 Runtime » (مجاني، من موقع"
				+ " Microsoft) ثم أعد تشغيل دوليسوفت.");
			return;
		}
		// The window may have closed during the await.
		if (closed) return; // une fermeture arrête le démarrage
		// Captured so that events from a view replaced later are ignored.
		var activeView = web;
		core = activeView.CoreWebView2!;
		Configure(core, main: true);
		core.NavigationCompleted += async (_, e) =>
		{
			// Stale events are dropped: from a replaced view, or from a navigation superseded by a
			// newer one.
			if (closed || web != activeView || e.NavigationId != latestNavigationId) return;
			var epoch = navigationEpoch;
			// Success hides the overlay unless the wait screen owns it, and resets the failure
			// count.
			if (e.IsSuccess && e.HttpStatusCode < 400)
			{
				if (!waiting) HideOverlay();
				unreachable = 0;
				// Sans attendre : l’envoi des incidents ne doit pas retarder l’affichage.
				_ = IncidentsPoste.SendAsync(Http());
				return;
			}
			if (closed) return;
			// La page répond, mais elle ne peut pas s'afficher.
			if (e.HttpStatusCode >= 400)
			{
				ShowProblem(
					$"Le serveur répond, mais la page ne peut pas être affichée (HTTP {e.HttpStatusCode}). Réessayez ou ouvrez le navigateur.",
					$"الخادم يستجيب، لكن تعذر عرض الصفحة (HTTP {e.HttpStatusCode}). أعد المحاولة أو افتح المتصفح.");
				return;
			}
			// A cancelled navigation was replaced by another, which will report for itself.
			if (e.WebErrorStatus == CoreWebView2WebErrorStatus.OperationCanceled)
				return; // navigation annulée : la nouvelle page écrira son propre message
			// Raised when ServerCertificateErrorDetected cancelled a certificate the registered
			// server does not trust.
			if (e.WebErrorStatus == CoreWebView2WebErrorStatus.CertificateIsInvalid)
			{
				IncidentsPoste.Record("CertificateIsInvalid", "connexion au serveur",
					"Certificat présenté différent de celui du serveur enregistré");
				ShowProblem(
					"Le certificat présenté n’est pas celui du serveur enregistré. Choisissez à nouveau le serveur du magasin.",
					"الشهادة المقدَّمة ليست شهادة الخادم المسجَّل. اختر خادم المحل من جديد.");
				return;
			}
			// Wait mode may have started during this navigation; its screen stays.
			if (waiting) return; // un relevé peut avoir conclu entre la navigation et cette panne
			// Panne pendant une mise à jour détectée ailleurs : attendre plutôt que d'accuser le réseau.
			if (CurrentUpdate() is { } u)
			{
				StartWaiting(u);
				return;
			}
			// Serveur qui a changé d'adresse pendant l'utilisation : on le cherche avant d'annoncer la panne.
			if (await RelocateAsync(epoch)) return;
			// The epoch, the view and the window are checked again after the search's await.
			if (closed || epoch != navigationEpoch || web != activeView) return;
			// Au deuxième échec d'affilée, l'incident est enregistré.
			if (++unreachable >= 2)
				IncidentsPoste.Record("ServeurInjoignable", "connexion au serveur",
					"Serveur Evsaria introuvable (" + e.WebErrorStatus + ")");
			ShowProblem(
				"Le serveur Evsaria ne répond pas. Vérifiez que le PC principal est allumé et que ce poste"
				+ " est sur la même box ou le même Wi-Fi, puis cliquez « Réessayer ».",
				"خادم دوليسوفت لا يستجيب. تأكد أن الحاسوب الرئيسي مشغّل وأن هذا الجهاز على نفس الموزّع أو"
				+ " نفس الواي فاي، ثم اضغط « إعادة المحاولة ».");
		};

		// Set only after the handler is attached; the first navigation and the 5-second state
		// polling start from here.
		initialized = true;
		browserExited = false;
		NavigateToServer();
		watch.Start();
	}

	private bool Same(string url) =>
		Uri.TryCreate(url, UriKind.Absolute, out var u)
		&& u.Scheme == origin.Scheme
		&& string.Equals(u.Host, origin.Host, StringComparison.OrdinalIgnoreCase)
		&& u.Port == origin.Port;

	/// <summary>
	/// Also used for the child document windows and the customer display, with main set to false.
	/// Only the main view gets process-failure handling, page messages and title updates.
	/// </summary>
	private void Configure(CoreWebView2 core, bool main)
	{
		// Captured so that the handlers below can tell whether this view is still the current main
		// one.
		var configuredView = web;
		if (main)
			core.ProcessFailed += (_, e) =>
			{
				if (closed || web != configuredView) return;
				// BrowserProcessExited invalide tous les contrôles du même environnement. Une défaillance
				// de rendu ou frame ne concerne qu'un processus fils renouvelable par le runtime.
				if (e.ProcessFailedKind == CoreWebView2ProcessFailedKind.BrowserProcessExited)
				{
					CancelNetworkPrinterCheck();
					navigationEpoch++;
					browserExited = true;
					initialized = false;
				}
				var typeDeContenu = "WebView2ProcessFailed";
				var ou = "affichage du poste";
				var détail = e.ProcessFailedKind.ToString();
				IncidentsPoste.Record(typeDeContenu, ou, détail);
				if (e.ProcessFailedKind is CoreWebView2ProcessFailedKind.BrowserProcessExited
					or CoreWebView2ProcessFailedKind.RenderProcessExited
					or CoreWebView2ProcessFailedKind.RenderProcessUnresponsive)
					ShowProblem(
						"L’affichage de Evsaria s’est interrompu. Réessayez ou ouvrez le navigateur ; aucune"
						+ " réinstallation n’est nécessaire pour utiliser le serveur.",
						"توقف عرض دوليسوفت. أعد المحاولة أو افتح المتصفح؛ لا تحتاج إلى إعادة التثبيت لاستعمال الخادم.");
			};
		core.Settings.AreDevToolsEnabled = false;
		core.Settings.IsStatusBarEnabled = false;
		core.Settings.IsPasswordAutosaveEnabled = false;
		core.Settings.IsGeneralAutofillEnabled = false;
		core.Settings.AreHostObjectsAllowed = false;
		// Messages are enabled only on the main view, and Same(e.Source) further limits them to
		// pages from the server's origin.
		core.Settings.IsWebMessageEnabled = main;
		if (main)
		{
			// Les messages de la page du serveur pilotent les périphériques du poste.
			core.WebMessageReceived += (_, e) => { if (Same(e.Source)) Message(core, e.WebMessageAsJson); };
		}
		// Seul le certificat du serveur enregistré, à son adresse, est accepté malgré une erreur.
		core.ServerCertificateErrorDetected += (_, e) =>
		{
			var trusted = false;
			try { using var presented = e.ServerCertificate.ToX509Certificate2(); trusted = Same(e.RequestUri) && server.Trusts(presented); }
			catch (Exception ex) when (ex is ArgumentException or System.Security.Cryptography.CryptographicException or FormatException) { }
			e.Action = trusted ? CoreWebView2ServerCertificateErrorAction.AlwaysAllow
				: CoreWebView2ServerCertificateErrorAction.Cancel;
		};
		// Same-origin and about:blank navigations go ahead; for the current main view they also
		// record the id, cancel a network operation and bump the epoch. Anything else is
		// cancelled, and only http and https URLs are handed to the shell.
		core.NavigationStarting += (_, e) =>
		{
			if (Same(e.Uri) || e.Uri == "about:blank")
			{
				if (main && web == configuredView)
				{
					latestNavigationId = e.NavigationId;
					CancelNetworkPrinterCheck();
					navigationEpoch++;
				}
				return;
			}
			// Lien externe : le navigateur du poste prend le relais, hors de la borne.
			e.Cancel = true;
			if (Uri.TryCreate(e.Uri, UriKind.Absolute, out var outside)
				&& outside.Scheme is "https" or "http")
				Process.Start(new ProcessStartInfo(e.Uri) { UseShellExecute = true });
		};
		// Les liens target="_blank" du serveur s'ouvrent dans une fenêtre enfant du poste ; les liens
		// externes partent vers le navigateur.
		core.NewWindowRequested += (_, e) =>
		{
			e.Handled = true;
			if (!Same(e.Uri) && e.Uri is not ("" or "about:blank"))
			{
				if (Uri.TryCreate(e.Uri, UriKind.Absolute, out var outside)
					&& outside.Scheme is "https" or "http")
					Process.Start(new ProcessStartInfo(e.Uri) { UseShellExecute = true });
				return;
			}
			var deferral = e.GetDeferral();
			var child = new Window
			{
				Title = "Evsaria NG — Document",
				Owner = this,
				Width = 900,
				Height = 900,
				WindowStartupLocation = WindowStartupLocation.CenterOwner,
			};
			var view = new WebView2();
			child.Content = view;
			child.Show();
			_ = Dispatcher.InvokeAsync(async () =>
			{
				try
				{
					// The shared environment gives the child the same profile, cookies included,
					// as the main view.
					await view.EnsureCoreWebView2Async(environment!);
					Configure(view.CoreWebView2, main: false);
					e.NewWindow = view.CoreWebView2;
					// A page calling window.close closes the hosting WPF window.
					view.CoreWebView2.WindowCloseRequested += (_, _) => child.Close();
				}
				finally { deferral.Complete(); }
			});
		};
		// Main view only: the page title is kept and the app suffix is appended unless the title
		// already contains the name checked for. An empty title leaves the window title as it is.
		core.DocumentTitleChanged += (_, _) =>
		{
			if (!main) return;
			var t = core.DocumentTitle;
			if (t is { Length: > 0 })
				Title = t.Contains("Evsaria", StringComparison.Ordinal) ? t : t + " · Evsaria NG";
		};
	}

	/// <summary>
	/// Handles messages from the main page. Anything over 2,100,000 characters or not valid JSON is
	/// ignored without a reply. Types starting with "ticket-" run asynchronously and reply on their
	/// own; the others reply at once.
	/// </summary>
	private void Message(CoreWebView2 core, string json)
	{
		object Etat()
		{
			var reglages = PeripheriquesReglages.Lire();
			return new
			{
				type = "state",
				printers = Tiroir.Imprimantes(),
				printer = reglages.Imprimante,
				onCash = reglages.OuvrirEnEspeces,
				secondScreen = Ecrans.Second(out _),
			};
		}
		void Reply(object result) => core.PostWebMessageAsJson(JsonSerializer.Serialize(result));

		if (json.Length > 2100000) return;
		string? type;
		JsonElement message;
		try
		{
			using var document = JsonDocument.Parse(json);
			// Cloned so that the element outlives the disposed document.
			message = document.RootElement.Clone();
			// A non-object message or a non-string type gives null, which matches no case and gets
			// no reply.
			type = message.ValueKind == JsonValueKind.Object && message.TryGetProperty("type", out var typeElement)
				&& typeElement.ValueKind == JsonValueKind.String ? typeElement.GetString() : null;
		}
		catch (JsonException)
		{
			return;
		}
		if (type?.StartsWith("ticket-", StringComparison.Ordinal) == true)
		{
			_ = TicketMessageAsync(core, message.Clone());
			return;
		}
		switch (type)
		{
			case "hello":
				Reply(new { type = "hello", ok = true, version = typeof(MainWindow).Assembly.GetName().Version?.ToString() });
				return;
			case "state":
				Reply(Etat());
				return;
			// The printer must be a string of at most 200 characters, otherwise it is dropped, and
			// blank becomes null. onCash is set only by a JSON true.
			case "config":
			{
				var printer = message.TryGetProperty("printer", out var printerElement)
					&& printerElement.ValueKind == JsonValueKind.String ? printerElement.GetString() : null;
				var onCash = message.TryGetProperty("onCash", out var cashElement)
					&& cashElement.ValueKind == JsonValueKind.True;
				if (printer is not null && printer.Length > 200) printer = null;
				new PeripheriquesReglages(string.IsNullOrWhiteSpace(printer) ? null : printer, onCash).Enregistrer();
				Reply(Etat());
				return;
			}
			case "drawer":
			{
				// Ouvrir returns an error text, or null when the drawer opened.
				var erreur = Tiroir.Ouvrir(PeripheriquesReglages.Lire().Imprimante);
				Reply(new { type = "drawer", ok = erreur is null, error = erreur });
				return;
			}
			case "display":
				OuvrirAfficheur();
				Reply(new { type = "display", ok = true, secondScreen = Ecrans.Second(out _) });
				return;
		}
	}

	/// <summary>
	/// Only one display window: a loaded one is brought forward. On a second screen it is
	/// borderless, covers that screen's area and is maximized once loaded; without one it opens
	/// centered.
	/// </summary>
	private void OuvrirAfficheur()
	{
		if (afficheur is { IsLoaded: true })
		{
			afficheur.Activate();
			return;
		}
		var w = new Window
		{
			Title = "Evsaria NG — Afficheur client",
			Width = 1024,
			Height = 600,
			Background = new SolidColorBrush(Color.FromRgb(14, 26, 22)),
		};
		// Only a missing icon resource (IOException) is tolerated.
		try { w.Icon = new BitmapImage(new Uri("pack://application:,,,/evsaria.ico")); }
		catch (IOException) { }
		var second = Ecrans.Second(out var zone);
		if (second)
		{
			w.WindowStartupLocation = WindowStartupLocation.Manual;
			w.Left = zone.Left;
			w.Top = zone.Top;
			w.Width = zone.Width;
			w.Height = zone.Height;
			w.WindowStyle = WindowStyle.None;
			w.ResizeMode = ResizeMode.NoResize;
		}
		else
		{
			w.WindowStartupLocation = WindowStartupLocation.CenterScreen;
		}
		var view = new WebView2();
		w.Content = view;
		w.KeyDown += (_, e) =>
		{
			if (e.Key == Key.F11)
			{
				w.WindowStyle = w.WindowStyle == WindowStyle.None ? WindowStyle.SingleBorderWindow : WindowStyle.None;
				w.WindowState = w.WindowStyle == WindowStyle.None ? WindowState.Maximized : WindowState.Normal;
			}
		};
		w.Loaded += async (_, _) =>
		{
			if (second) w.WindowState = WindowState.Maximized;
			await view.EnsureCoreWebView2Async(environment);
			Configure(view.CoreWebView2, main: false);
			// The absolute path replaces any path the origin carries.
			view.CoreWebView2.Navigate(new Uri(origin, "/pos/afficheur.html").ToString());
		};
		w.Closed += (_, _) => afficheur = null;
		afficheur = w;
		w.Show();
	}

	/// <summary>
	/// F5 is swallowed while waiting so that a reload cannot replace the wait screen. F11 toggles
	/// between borderless maximized and a normal window. Ctrl+Shift+S needs exactly those two
	/// modifiers.
	/// </summary>
	private void Keys(object sender, KeyEventArgs e)
	{
		if (e.Key == Key.F5 && waiting)
		{
			e.Handled = true;
			return;
		}
		if (e.Key == Key.F5)
		{
			e.Handled = true;
			_ = RefreshAsync(true);
			return;
		}
		if (e.Key == Key.F11)
		{
			WindowStyle = WindowStyle == WindowStyle.None ? WindowStyle.SingleBorderWindow : WindowStyle.None;
			WindowState = WindowStyle == WindowStyle.None ? WindowState.Maximized : WindowState.Normal;
			e.Handled = true;
			return;
		}
		if (e.Key == Key.S && Keyboard.Modifiers == (ModifierKeys.Control | ModifierKeys.Shift))
		{
			SwitchServer();
			e.Handled = true;
		}
	}

	/// <summary>
	/// After Yes, the saved server is forgotten and the window closes. SwitchRequested is public
	/// and also makes OnClosing skip the backup request.
	/// </summary>
	private void SwitchServer()
	{
		if (MessageBox.Show(this, "Oublier ce serveur et en choisir un autre ?\nنسيان هذا الخادم واختيار خادم آخر؟",
			"Evsaria NG", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
			return;
		ServerChoice.Forget();
		SwitchRequested = true;
		Close();
	}

	// -- Imprimantes et périphériques --

	internal IUsbPrinterPlatform UsbPrinterPlatform { get; set; }
	internal INetworkPrinterPlatform NetworkPrinterPlatform { get; set; }
	internal INetworkPrinterDiscovery NetworkPrinterDiscovery { get; set; }

	/// <summary>
	/// The source may already be disposed by the using block of a finished operation.
	/// </summary>
	private void CancelNetworkPrinterCheck()
	{
		try { networkCheckCancellation?.Cancel(); }
		catch (ObjectDisposedException) { }
	}

	/// <summary>
	/// Ids must be 1 to 80 characters with no control characters; otherwise there is no reply.
	/// Replies reach the page only while the epoch is unchanged and the page is still same-origin.
	/// Print, probe and install results are stored under "type:id" with a fingerprint of the raw
	/// message.
	/// </summary>
	private async Task TicketMessageAsync(CoreWebView2 core, JsonElement message)
	{
		var type = message.GetProperty("type").GetString() ?? "";
		var id = message.TryGetProperty("id", out var idElement) && idElement.ValueKind == JsonValueKind.String
			? idElement.GetString() : null;
		if (id is null || id.Length is <= 0 or > 80 || id.Any(char.IsControl)) return;
		// Une réponse n'est envoyée qu'à la page qui a posé la question.
		var epoch = navigationEpoch;
		var printing = type is "ticket-print" or "ticket-probe";
		var installing = type is "ticket-usb-install" or "ticket-network-install";
		var key = type + ":" + id;
		// The hex SHA-256 of the raw JSON tells an identical resend apart from different content
		// sent under the same key.
		var fingerprint = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(message.GetRawText())));
		var ownsPrint = false;
		var sendAttempted = false;

		// Delivery errors from a view going away are swallowed; the work itself is already done.
		void ReplyToAsker(object result)
		{
			if (closed || epoch != navigationEpoch || !Same(core.Source)) return;
			try { core.PostWebMessageAsJson(JsonSerializer.Serialize(result)); }
			catch (Exception ex) when (ex is InvalidOperationException or COMException) { }
		}
		// For each printer, thermal is false when the driver looks non-thermal, null when
		// detection knows nothing, and true otherwise. Printer names must be distinct:
		// ToDictionary throws on a duplicate, and the outer catch then answers ok=false.
		object BuildState()
		{
			var state = TicketPrintSettings.Load();
			var available = RawTicketPrinter.Printers();
			return new
			{
				type,
				id,
				ok = true,
				supported = true,
				settings = state,
				canPrint = true,
				canProbe = true,
				canInstallUsb = true,
				canSearchNetwork = true,
				rawModes = TicketPrinterDetection.RawModes,
				printers = available,
				onCash = PeripheriquesReglages.Lire().OuvrirEnEspeces,
				mode = state.ResolveMode(available.FirstOrDefault(p => p.Name == state.Printer)?.Driver),
				hints = available.ToDictionary(p => p.Name, p => new
				{
					suggested = TicketPrinterDetection.Suggest(p.Driver),
					thermal = TicketPrinterDetection.LooksNonThermal(p.Driver) ? false
						: TicketPrinterDetection.FromDriver(p.Driver) is null ? (bool?)null : true,
					probeOrder = TicketPrinterDetection.ProbeOrder(p.Driver),
				}),
			};
		}
		// Handed to the ticket renderer so that it accepts the same server certificate as the main
		// view.
		bool TrustsCertificate(CoreWebView2Certificate certificate)
		{
			try
			{
				using var presented = certificate.ToX509Certificate2();
				return server.Trusts(presented);
			}
			catch (Exception ex) when (ex is ArgumentException or CryptographicException or FormatException)
			{
				return false;
			}
		}
		// Stores the result under this call's key and fingerprint; once 128 are kept, one entry is
		// removed first.
		void Remember(object result)
		{
			if (ticketResults.Count >= 128) ticketResults.Remove(ticketResults.Keys.First());
			ticketResults[key] = (fingerprint, result);
		}

		try
		{
			// Un envoi déjà traité n'est jamais rejoué : la même demande reçoit la même réponse.
			if ((printing || installing) && ticketResults.TryGetValue(key, out var déjàTraité))
			{
				if (déjàTraité.Fingerprint == fingerprint) ReplyToAsker(déjàTraité.Result);
				else ReplyToAsker(new { type, id, ok = false, mayHavePrinted = true,
					error = "Cet envoi a déjà été traité. Vérifiez l’imprimante avant un nouvel essai. / تمت معالجة هذا الإرسال. تحقق من الطابعة قبل تجربة جديدة." });
				return;
			}

			if (type == "ticket-state")
			{
				ReplyToAsker(BuildState());
				return;
			}
			// Cancels only when scanId matches the running operation, but always answers ok.
			if (type is "ticket-network-cancel" or "ticket-setup-cancel")
			{
				if (message.TryGetProperty("scanId", out var cancelScan)
					&& cancelScan.ValueKind == JsonValueKind.String
					&& cancelScan.GetString() == networkCheckId) CancelNetworkPrinterCheck();
				ReplyToAsker(new { type, id, ok = true });
				return;
			}
			if (type == "ticket-network-search")
			{
				// Refused while another local operation runs, or within a second of the previous
				// search ending.
				if (usbBusy || ticketBusy || DateTimeOffset.UtcNow < nextNetworkSearch)
				{
					ReplyToAsker(new { type, id, ok = false, error = "busy" });
					return;
				}
				var scan = message.TryGetProperty("scanId", out var scanElement)
					&& scanElement.ValueKind == JsonValueKind.String ? scanElement.GetString() ?? "" : "";
				if (scan.Length is > 80 or 0 || scan.Any(char.IsControl))
				{
					ReplyToAsker(new { type, id, ok = false, error = "check" });
					return;
				}
				// La recherche réseau interdit les autres actions locales jusqu'à sa fin ou son annulation.
				usbBusy = true;
				using var cancellation = new CancellationTokenSource();
				networkCheckCancellation = cancellation;
				networkCheckId = scan;
				try
				{
					var found = await NetworkPrinterDiscovery.SearchAsync(cancellation.Token);
					// A cancel that arrives while the search finishes still wins over its results.
					if (cancellation.IsCancellationRequested)
					{
						ReplyToAsker(new { type, id, ok = false, error = "cancelled" });
						return;
					}
					ReplyToAsker(new { type, id, ok = true, found.Addresses, found.Ranges, found.Limited, found.Candidates,
						found.InventoryUnavailable });
					return;
				}
				catch (OperationCanceledException)
				{
					ReplyToAsker(new { type, id, ok = false, error = "cancelled" });
					return;
				}
				finally
				{
					networkCheckCancellation = null;
					networkCheckId = null;
					usbBusy = false;
					// The one-second spacing counts from the end of this search.
					nextNetworkSearch = DateTimeOffset.UtcNow.AddSeconds(1);
				}
			}
			if (type == "ticket-network-check")
			{
				// Here the spacing counts from the start: a second check 0.4 s after the first is
				// told "busy".
				if (usbBusy || DateTimeOffset.UtcNow < nextNetworkCheck)
				{
					ReplyToAsker(new { type, id, ok = false, error = "busy" });
					return;
				}
				var address = message.TryGetProperty("address", out var addressElement)
					&& addressElement.ValueKind == JsonValueKind.String ? addressElement.GetString() ?? "" : "";
				var scan = message.TryGetProperty("scanId", out var scanElement)
					&& scanElement.ValueKind == JsonValueKind.String ? scanElement.GetString() ?? "" : "";
				if (!NetworkPrinterRules.ValidAddress(address) || scan.Length is > 80 or 0 || scan.Any(char.IsControl))
				{
					ReplyToAsker(new { type, id, ok = false, error = "address" });
					return;
				}
				usbBusy = true;
				nextNetworkCheck = DateTimeOffset.UtcNow.AddSeconds(1);
				using var cancellation = new CancellationTokenSource();
				networkCheckCancellation = cancellation;
				networkCheckId = scan;
				try
				{
					var check = await NetworkPrinterPlatform.CheckAsync(address, cancellation.Token);
					// The page changed during the check, so nobody is left to answer.
					if (closed || epoch != navigationEpoch || !Same(core.Source)) return;
					if (cancellation.IsCancellationRequested)
					{
						ReplyToAsker(new { type, id, ok = false, error = "cancelled" });
						return;
					}
					// The check is stored in networkSetup, and what Set returns is sent as the
					// candidate.
					ReplyToAsker(new { type, id, ok = true, candidate = networkSetup.Set(check, DateTimeOffset.UtcNow) });
					return;
				}
				catch (OperationCanceledException)
				{
					ReplyToAsker(new { type, id, ok = false, error = "cancelled" });
					return;
				}
				finally { networkCheckCancellation = null; networkCheckId = null; usbBusy = false; }
			}
			if (type == "ticket-network-install")
			{
				if (usbBusy || ticketBusy)
				{
					ReplyToAsker(new { type, id, ok = false, error = "busy" });
					return;
				}
				var token = message.TryGetProperty("token", out var tokenElement)
					&& tokenElement.ValueKind == JsonValueKind.String ? tokenElement.GetString() ?? "" : "";
				// Tokens must be exactly 32 characters; an unknown or outdated token from
				// networkSetup means "expired".
				var plan = token.Length == 32 ? networkSetup.Get(token, DateTimeOffset.UtcNow) : null;
				if (plan is null)
				{
					ReplyToAsker(new { type, id, ok = false, error = "expired" });
					return;
				}
				// Holds both locks; ownsPrint makes the finally below release ticketBusy.
				ownsPrint = ticketBusy = usbBusy = true;
				using var cancellation = new CancellationTokenSource();
				networkCheckCancellation = cancellation;
				networkCheckId = token;
				try
				{
					var check = await NetworkPrinterPlatform.CheckAsync(plan.Address, cancellation.Token);
					if (closed || epoch != navigationEpoch || !Same(core.Source)) return;
					if (cancellation.IsCancellationRequested)
					{
						ReplyToAsker(new { type, id, ok = false, error = "cancelled" });
						return;
					}
					// The printer is checked again, and its snapshot must still match the plan;
					// otherwise "changed", or "unreachable" when it did not answer.
					if (!check.Reachable || !NetworkPrinterRules.Matches(plan, check.Snapshot, DateTimeOffset.UtcNow))
					{
						ReplyToAsker(new { type, id, ok = false, error = check.Reachable ? "changed" : "unreachable" });
						return;
					}
					if (!NetworkPrinterPlatform.ConfirmInstall(this, plan))
					{
						ReplyToAsker(new { type, id, ok = false, error = "cancelled" });
						return;
					}
					// Consumed only after the operator confirms, so that a refused install keeps
					// its token. Detaching the cancellation means a cancel message can no longer
					// stop the install itself.
					networkSetup.Consume(token);
					networkCheckCancellation = null;
					networkCheckId = null;
					var result = await NetworkPrinterPlatform.InstallAsync(plan);
					var network = new { type, id, ok = result.Ok, printer = result.Printer, code = result.Code,
						warning = result.Warning, settings = result.Ok ? BuildState() : null };
					Remember(network);
					ReplyToAsker(network);
					return;
				}
				catch (OperationCanceledException)
				{
					ReplyToAsker(new { type, id, ok = false, error = "cancelled" });
					return;
				}
				finally
				{
					networkCheckCancellation = null;
					networkCheckId = null;
					usbBusy = false;
				}
			}
			// No cancellation is offered; Detect turns the snapshot into the candidates sent back.
			if (type == "ticket-usb-scan")
			{
				if (usbBusy)
				{
					ReplyToAsker(new { type, id, ok = false,
						message = "Détection ou installation en cours / الكشف أو التثبيت جار" });
					return;
				}
				usbBusy = true;
				try
				{
					var snapshot = await UsbPrinterPlatform.ScanAsync();
					if (closed || epoch != navigationEpoch || !Same(core.Source)) return;
					ReplyToAsker(new
					{
						type,
						id,
						ok = true,
						candidates = usbSetup.Detect(snapshot, DateTimeOffset.UtcNow)
					});
				}
				finally
				{
					usbBusy = false;
				}
				return;
			}
			if (type == "ticket-usb-install")
			{
				if (usbBusy || ticketBusy)
				{
					ReplyToAsker(new { type, id, ok = false, error = "busy" });
					return;
				}
				var token = message.TryGetProperty("token", out var tokenElement)
					&& tokenElement.ValueKind == JsonValueKind.String ? tokenElement.GetString() ?? "" : "";
				// Same rules as the network install: a 32-character token looked up in usbSetup,
				// with null meaning "expired".
				var plan = token.Length == 32 ? usbSetup.Get(token, DateTimeOffset.UtcNow) : null;
				if (plan is null)
				{
					ReplyToAsker(new { type, id, ok = false, error = "expired" });
					return;
				}
				ownsPrint = ticketBusy = usbBusy = true;
				using var cancellation = new CancellationTokenSource();
				networkCheckCancellation = cancellation;
				networkCheckId = token;
				try
				{
					var snapshot = await UsbPrinterPlatform.ScanAsync();
					if (closed || epoch != navigationEpoch || !Same(core.Source)) return;
					if (cancellation.IsCancellationRequested)
					{
						ReplyToAsker(new { type, id, ok = false, error = "cancelled" });
						return;
					}
					if (!PrinterSetupRules.Matches(plan, snapshot, DateTimeOffset.UtcNow))
					{
						ReplyToAsker(new { type, id, ok = false, error = "changed" });
						return;
					}
					// Single requires exactly one device with the plan's instance id, compared
					// case-insensitively; otherwise it throws and the outer catch answers.
					var displayedPrinter = snapshot.Devices.Single(d =>
						d.InstanceId.Equals(plan.InstanceId, StringComparison.OrdinalIgnoreCase)).Label;
					if (!UsbPrinterPlatform.ConfirmInstall(this, plan, displayedPrinter))
					{
						ReplyToAsker(new { type, id, ok = false, error = "cancelled" });
						return;
					}
					// Consumed only once confirmed, and detached from cancellation before
					// installing.
					usbSetup.Consume(token);
					networkCheckCancellation = null;
					networkCheckId = null;
					var result = await UsbPrinterPlatform.InstallAsync(plan);
					var usb = new { type, id, ok = result.Ok, printer = result.Printer, code = result.Code,
						warning = result.Warning, settings = result.Ok ? BuildState() : null };
					Remember(usb);
					ReplyToAsker(usb);
					return;
				}
				finally
				{
					networkCheckCancellation = null;
					networkCheckId = null;
					usbBusy = false;
				}
			}
			if (type == "ticket-config")
			{
				// Settings cannot change during a print.
				if (ticketBusy)
				{
					ReplyToAsker(new { type, id, ok = false, message = "Impression en cours / الطباعة جارية" });
					return;
				}
				var settings = JsonSerializer.Deserialize<TicketPrintSettings>(message.GetProperty("settings"),
					new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
				// Missing or invalid settings throw, and the outer catch answers with the generic
				// settings message.
				if (settings is null || !settings.Valid()) throw new ArgumentException();
				// Hors mode Windows, l'imprimante choisie doit exister sur ce poste.
				if (settings.Mode != "Windows" && !RawTicketPrinter.Printers().Any(p => p.Name == settings.Printer))
				{
					ReplyToAsker(new { type, id, ok = false,
						message = "Choisissez une imprimante présente sur ce poste / اختر طابعة موجودة على هذا الجهاز" });
					return;
				}
				settings.Save();
				// L'ouverture du tiroir en espèces suit l'imprimante choisie.
				var current = PeripheriquesReglages.Lire();
				// onCash from the message when present, otherwise the stored value; the printer
				// falls back to the stored one.
				var onCash = message.TryGetProperty("onCash", out var cashElement)
					? cashElement.ValueKind == JsonValueKind.True : current.OuvrirEnEspeces;
				new PeripheriquesReglages(settings.Printer ?? current.Imprimante, onCash).Enregistrer();
				ReplyToAsker(BuildState());
				return;
			}
			if (type == "ticket-probe")
			{
				var chosen = JsonSerializer.Deserialize<TicketPrintSettings>(message.GetProperty("settings"),
					new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
				var mode = message.GetProperty("mode").GetString() ?? "";
				// Modes are numbered from 1 by their place in RawModes: the first gives 1, and an
				// unknown mode gives IndexOf -1 + 1 = 0, which is rejected below.
				var number = Array.IndexOf(TicketPrinterDetection.RawModes, mode) + 1;
				if (chosen is null || !chosen.Valid() || number == 0) throw new ArgumentException();
				var target = RawTicketPrinter.Printers().FirstOrDefault(p => p.Name == chosen.Printer);
				if (target is null || TicketPrinterDetection.LooksNonThermal(target.Driver))
				{
					ReplyToAsker(new { type, id, ok = false, mayHavePrinted = false,
						error = "Choisissez une imprimante de tickets présente sur ce poste / اختر طابعة تذاكر موجودة على هذا الجهاز" });
					return;
				}
				// Une imprimante que son pilote ne désigne pas comme imprimante de tickets n'est
				// essayée qu'après confirmation de l'opérateur.
				if (TicketPrinterDetection.FromDriver(target.Driver) == null
					&& (!message.TryGetProperty("confirmThermal", out var confirmation)
						|| confirmation.ValueKind != JsonValueKind.True))
				{
					ReplyToAsker(new { type, id, ok = false, mayHavePrinted = false,
						error = "Confirmez qu’il s’agit d’une imprimante de tickets avant l’essai. / أكد أنها طابعة تذاكر قبل التجربة." });
					return;
				}
				// Checked after validation. mayHavePrinted is true only when the busy job carries
				// this same key.
				if (ticketBusy)
				{
					ReplyToAsker(new { type, id, ok = false, mayHavePrinted = activeTicketKey == key,
						error = "Impression en cours / الطباعة جارية" });
					return;
				}
				ticketBusy = true;
				ownsPrint = true;
				activeTicketKey = key;
				var probe = TicketRaster.Probe(chosen, number, mode).Encode(chosen, mode, false);
				// Set just before sending, so a failure from here on reports that something may
				// have printed.
				sendAttempted = true;
				// The raw send runs off the UI thread.
				var result = await Task.Run(() => RawTicketPrinter.Send(target.Name, probe));
				var completed = new { type, id, ok = result.Ok, mayHavePrinted = result.MayHavePrinted,
					error = result.Error, mode = number };
				Remember(completed);
				ReplyToAsker(completed);
				return;
			}
			// Any other "ticket-" type gets no reply.
			if (type != "ticket-print") return;
			if (ticketBusy)
			{
				ReplyToAsker(new { type, id, ok = false, mayHavePrinted = activeTicketKey == key,
					error = "Une impression est déjà en cours. Attendez avant de réessayer. / الطباعة جارية. انتظر قبل إعادة المحاولة." });
				return;
			}
			// Un seul ticket à la fois.
			ticketBusy = true;
			ownsPrint = true;
			activeTicketKey = key;
			var selected = TicketPrintSettings.Load();
			var printer = RawTicketPrinter.Printers().FirstOrDefault(p => p.Name == selected.Printer);
			var printMode = selected.ResolveMode(printer?.Driver);
			// En mode Windows, la page imprime elle-même.
			if (printMode == "Windows")
			{
				ReplyToAsker(new { type, id, ok = true, useBrowser = true });
				return;
			}
			if (printer is null)
				throw new InvalidOperationException("Imprimante introuvable sur ce poste / الطابعة غير موجودة على هذا الجهاز");
			var html = message.GetProperty("html").GetString() ?? "";
			// Rendering needs the shared environment, and the HTML must be 1 to 2,000,000
			// characters long.
			if (environment is null || html.Length is > 2000000 or 0)
				throw new ArgumentException();
			// The HTML becomes a PNG through a renderer on the same environment and certificate
			// rule, then a raster, then raw bytes for the resolved mode.
			var png = await TicketRenderer.RenderAsync(rootGrid, environment, origin, TrustsCertificate, html, selected);
			var raster = TicketRaster.FromPng(png, selected);
			var raw = raster.Encode(selected, printMode, false);
			sendAttempted = true;
			var sent = await Task.Run(() => RawTicketPrinter.Send(printer.Name, raw));
			var printed = new { type, id, ok = sent.Ok, mayHavePrinted = sent.MayHavePrinted, error = sent.Error,
				jobId = sent.JobId, heightMm = Math.Round(raster.Height * 25.4 / TicketPrintSettings.Dpi, 1) };
			Remember(printed);
			ReplyToAsker(printed);
		}
		catch (Exception ex) when (ex is not OutOfMemoryException and not StackOverflowException)
		{
			string error;
			if (ex is InvalidOperationException && ex.Message.Contains(" / ", StringComparison.Ordinal))
				error = ex.Message;
			else if (installing)
				error = "Installation non confirmée. Relancez la détection avant de recommencer. / لم يؤكد التثبيت. أعد الكشف قبل المحاولة.";
			else if (type == "ticket-usb-scan")
				error = "Windows ne permet pas la détection pour le moment. Vérifiez le service d’impression. / ويندوز لا يسمح بالكشف حاليا. تحقق من خدمة الطباعة.";
			else if (type is "ticket-network-check" or "ticket-network-search")
				error = "La connexion et la configuration d’impression Windows n’ont pas pu être vérifiées. / تعذر التحقق من الاتصال وإعداد طباعة ويندوز.";
			else if (printing)
				error = "Impression directe non confirmée. Vérifiez l’imprimante avant de relancer. / لم تؤكد الطباعة المباشرة. تحقق من الطابعة قبل إعادة المحاولة.";
			else
				error = "Les réglages ne sont pas confirmés. Vérifiez les valeurs et réessayez. / لم يؤكد حفظ الإعدادات. تحقق من القيم وأعد المحاولة.";
			var failed = new
			{
				type,
				id,
				ok = false,
				mayHavePrinted = sendAttempted,
				error,
				recovery = type is "ticket-network-check" or "ticket-network-search" ? "check"
					: installing ? "uncertain" : null,
			};
			// A failure is remembered only by the call that held the lock, so an identical resend
			// gets the same failure instead of a new attempt.
			if (ownsPrint) Remember(failed);
			ReplyToAsker(failed);
			// Only the exception type name is recorded.
			IncidentsPoste.Record("TicketPrint", "impression directe", ex.GetType().Name);
		}
		finally
		{
			// The lock is released only by the call that took it; a request refused as busy never
			// releases another's.
			if (ownsPrint)
			{
				ticketBusy = false;
				activeTicketKey = null;
			}
		}
	}

	private void OnOpenBrowser(object sender, RoutedEventArgs e)
	{
		OpenBrowser();
	}

	// Le serveur s'ouvre dans le navigateur du poste quand l'affichage intégré ne démarre pas.
	private void OpenBrowser() => Process.Start(new ProcessStartInfo(server.Url) { UseShellExecute = true });

	private async void OnRetry(object sender, RoutedEventArgs e)
	{
		await RefreshAsync(false);
	}

	private void OnOtherServer(object sender, RoutedEventArgs e)
	{
		SwitchServer();
	}

	/// <summary>
	/// The new limit counts from now, not from the start of the update, so the operator gets a full
	/// MaxWait more before the longer text returns.
	/// </summary>
	private void OnKeepWaiting(object sender, RoutedEventArgs e)
	{
		waitLonger = false;
		waitLimit = DateTime.Now + MiseAJourServeur.MaxWait;
		ShowWaiting();
	}

	private async void OnSearch(object sender, RoutedEventArgs e)
	{
		await StopWaitingAndSearchAsync();
	}

	private async void OnWatchTick(object sender, EventArgs e)
	{
		await WatchAsync();
	}

	private async void OnWaitTick(object sender, EventArgs e)
	{
		await WaitTickAsync();
	}

	/// <summary>
	/// Asks the server for a backup on every close except a change of server.
	/// </summary>
	private void OnClosing(object sender, System.ComponentModel.CancelEventArgs e)
	{
		if (!SwitchRequested) DemanderCopie();
	}

	/// <summary>
	/// closed is set first so that pending handlers return, and the epoch bump silences pending
	/// replies. Timers, the HTTP client, the display window and the web view are then released.
	/// </summary>
	private void OnClosed(object sender, EventArgs e)
	{
		closed = true;
		CancelNetworkPrinterCheck();
		navigationEpoch++;
		watch.Stop();
		tick.Stop();
		startupWatch.Stop();
		http?.Dispose();
		afficheur?.Close();
		try { web.Dispose(); }
		catch (Exception ex) when (ex is InvalidOperationException or COMException) { }
	}

	/// <summary>
	/// A one-shot timer: it warns once per start, and only if startup is still running.
	/// </summary>
	private void OnStartupWatchTick(object sender, EventArgs e)
	{
		startupWatch.Stop();
		if (starting && !closed)
			ShowProblem(
				"L’affichage met plus de temps que prévu à démarrer. Vous pouvez ouvrir Evsaria dans le"
				+ " navigateur, ou fermer et relancer cette fenêtre.",
				"يستغرق تشغيل العرض وقتا أطول من المتوقع. يمكنك فتح دوليسوفت في المتصفح، أو إغلاق هذه النافذة وإعادة فتحها.");
	}

	/// <summary>
	/// Startup begins only once the window is loaded.
	/// </summary>
	private async void OnLoaded(object sender, RoutedEventArgs e)
	{
		await StartAsync();
	}
}
