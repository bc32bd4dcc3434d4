/*
 * Loads the scheduler settings and last-run status from SchedulerStore into bindable properties,
 * and writes the controls back through Save, which clamps every numeric value in CurrentSettings.
 * Manual downloads and clock time syncs run on the thread pool inside StatusViewModel progress
 * sessions, and IsRunning keeps these two commands from overlapping. StartInAppScheduler starts a
 * 30-second loop that rereads the stored settings, reconciles the PUSH server and calls
 * RunNowAsync on the UI thread once the interval has passed. StopAsync cancels that loop and
 * disposes the PUSH server. Windows service commands save first, run the action, wait, then
 * refresh the shown state.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.EntityFrameworkCore;
using CyriLin.Core.Abstractions;
using CyriLin.Core.Localization;
using CyriLin.Data;
using CyriLin.Data.Automation;
using CyriLin.Data.Diagnostics;
using CyriLin.Desktop.Services;
using CyriLin.Service.Push;

namespace CyriLin.Desktop.ViewModels;

public partial class AutomationViewModel:ObservableObject
{
	/// <summary>
	/// Handed to the PUSH server, ScheduledDownloader and DailyTasks; this class never opens a
	/// context itself.
	/// </summary>
	private readonly IDbContextFactory<CyriLinDbContext> _db;
	private readonly DriverRegistry _drivers;
	private readonly StatusViewModel _status;
	/// <summary>
	/// Used only by CurrentSettings; when the provider is "SqlServer", the saved connection string
	/// is masked and its password is stored separately.
	/// </summary>
	private readonly string _dbProvider;
	private readonly string _dbConnection;
	private readonly SchedulerLog _log;
	/// <summary>
	/// Token source of the in-app loop; each StartInAppScheduler call cancels the previous one and
	/// replaces it, and StopAsync cancels it.
	/// </summary>
	private CancellationTokenSource? _loop;

	/// <summary>
	/// Awaited at the end of a RunNowAsync that did not throw, after LoadStatus has refreshed
	/// Results.
	/// </summary>
	public event Func<Task>? Downloaded;

	/// <summary>
	/// LoadSettings must run before LoadStatus, because NextRunText depends on Mode.
	/// </summary>
	public AutomationViewModel(IDbContextFactory<CyriLinDbContext> db,DriverRegistry drivers,StatusViewModel status,string dbProvider,string dbConnection)
	{
		_db=db;_drivers=drivers;_status=status;_dbProvider=dbProvider;_dbConnection=dbConnection;
		_log=new SchedulerLog();
		LoadSettings();
		LoadStatus();
	}

	/// <summary>
	/// Rebuilt by LoadStatus with one row per device from the last stored run.
	/// </summary>
	public ObservableCollection<DeviceRunRow> Results { get; } = new();

	/// <summary>El modo es la única fuente de verdad: los radios se derivan, no se duplican.</summary>
	[ObservableProperty]
	[NotifyPropertyChangedFor(nameof(IsOff),nameof(IsInApp),nameof(IsService))]
	private AutoDownloadMode _mode;
	/// <summary>
	/// The setters act only on true, so a radio being unchecked never changes Mode; checking
	/// another radio sets Mode, and its notification refreshes all three.
	/// </summary>
	public bool IsOff{get=>Mode==AutoDownloadMode.Off;set{if(value)Mode=AutoDownloadMode.Off;}}
	public bool IsInApp{get=>Mode==AutoDownloadMode.InApp;set{if(value)Mode=AutoDownloadMode.InApp;}}
	public bool IsService{get=>Mode==AutoDownloadMode.Service;set{if(value)Mode=AutoDownloadMode.Service;}}
	/// <summary>
	/// Nullable so an emptied numeric box is allowed; CurrentSettings substitutes a default and
	/// clamps.
	/// </summary>
	[ObservableProperty] private decimal? _intervalMinutes;
	[ObservableProperty] private bool _clearAfterDownload;
	[ObservableProperty] private bool _timeSyncEnabled;
	[ObservableProperty] private decimal? _timeSyncHour;
	[ObservableProperty] private decimal? _memoryAlertPercent;

	/// <summary>URL que van en el reloj: la IP de la PC en la red local con el puerto elegido.</summary>
	[ObservableProperty] [NotifyPropertyChangedFor(nameof(PushUrlText))] private bool _pushEnabled;
	[ObservableProperty] [NotifyPropertyChangedFor(nameof(PushUrlText))] private decimal? _pushPort;
	[ObservableProperty] private string _pushStateText = "";
	public string PushUrlText
	{
		get
		{
			var ips=LocalIPv4();
			var port=(int)(PushPort??8081);
			return ips.Count>0
				? L.F("En el reloj: Comunicación > Servidor en la nube (ADMS). Dirección: {0}  Puerto: {1}",string.Join(" / ",ips),port)
				: L.F("Puerto {0}",port);
		}
	}
	/// <summary>
	/// Keeps IPv4 addresses of interfaces that are up and not loopback, drops 169.254 link-local
	/// ones and duplicates; any exception yields an empty list so the text falls back to the port
	/// alone.
	/// </summary>
	private static List<string> LocalIPv4()
	{
		try
		{
			return System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces()
				.Where(n=>n.OperationalStatus==System.Net.NetworkInformation.OperationalStatus.Up
					&&n.NetworkInterfaceType!=System.Net.NetworkInformation.NetworkInterfaceType.Loopback)
				.SelectMany(n=>n.GetIPProperties().UnicastAddresses)
				.Where(a=>a.Address.AddressFamily==System.Net.Sockets.AddressFamily.InterNetwork
					&&!a.Address.ToString().StartsWith("169.254"))
				.Select(a=>a.Address.ToString()).Distinct().ToList();
		}
		catch{return new List<string>();}
	}
	/// <summary>
	/// Created lazily by ReconcilePushAsync through ??=, and set back to null by StopAsync so a
	/// later reconcile builds a fresh one.
	/// </summary>
	private PushServerController? _push;
	/// <summary>La clave SQL no sale del equipo: en el servicio la lee él, en la app la toma de Configuración.</summary>
	private static string? ProtectPassword(string cs)
	{
		// An empty password or a string the builder cannot parse both give null.
		try
		{
			var p=new Microsoft.Data.SqlClient.SqlConnectionStringBuilder(cs).Password;
			return string.IsNullOrEmpty(p)?null:Secrets.ProtectForMachine(p);
		}
		catch{return null;}
	}

	/// <summary>Apaga el servidor PUSH al cerrar la ventana (lo del servicio queda con el servicio).</summary>
	public async Task StopAsync()
	{
		// Cancelling first keeps the loop from starting new iterations, each of which would
		// recreate _push in ReconcilePushAsync.
		_loop?.Cancel();
		if(_push!=null)await _push.DisposeAsync();
		_push=null;
	}

	/// <summary>
	/// The server is told to run only in InApp mode. The text is chosen in order: PUSH disabled,
	/// Service mode, Off mode, then running or the last error. It is set through the UI dispatcher
	/// because the loop calls this from a pool thread.
	/// </summary>
	private async Task ReconcilePushAsync(SchedulerSettings s)
	{
		_push??=new PushServerController(_db,_log);
		await _push.ReconcileAsync(s,s.Mode==AutoDownloadMode.InApp,CancellationToken.None);
		var texto=!s.PushEnabled?L.T("Servidor PUSH apagado.")
			:s.Mode==AutoDownloadMode.Service?L.F("El servicio de Windows atiende los relojes PUSH en el puerto {0}.",s.PushPort)
			:s.Mode==AutoDownloadMode.Off?L.T("Elija \"Dentro de la app\" o \"Servicio de Windows\" para que el servidor PUSH funcione.")
			:_push.IsRunning?L.F("La app atiende los relojes PUSH en el puerto {0}.",_push.Port)
			:L.F("No se pudo abrir el puerto {0}: {1}",s.PushPort,_push.LastError??"");
		await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(()=>PushStateText=texto);
	}

	[RelayCommand]
	private async Task OpenFirewallAsync()
	{
		// Example: null becomes 8081 and 0 becomes 1.
		var port=(int)Math.Clamp(PushPort??8081,1,65535);
		// With no ConfirmAsync set the rule is added without asking; a false answer stops here.
		if(ConfirmAsync!=null&&!await ConfirmAsync(L.T("Abrir puerto en firewall"),
			L.F("Se agregará una regla en el Firewall de Windows para permitir conexiones entrantes TCP al puerto {0} (relojes PUSH). Windows pedirá permiso de administrador. ¿Continuar?",port),L.T("Abrir puerto")))return;
		// A null error string means success.
		var error=await WindowsServiceManager.OpenFirewallPortAsync(port);
		if(error==null)_status.Info(L.F("Regla de firewall creada para el puerto {0}.",port));
		else _status.Error(error);
	}

	/// <summary>Estado real del servicio (se consulta al entrar y al refrescar).</summary>
	public bool ServiceInstalled=>ServiceState is not(ServiceState.NotInstalled or ServiceState.Unknown);
	public bool ServiceRunning=>ServiceState==ServiceState.Running;
	[ObservableProperty]
	[NotifyPropertyChangedFor(nameof(ServiceStateText),nameof(ServiceInstalled),nameof(ServiceRunning))]
	private ServiceState _serviceState;
	public string ServiceStateText=>ServiceState switch
	{
		ServiceState.NotInstalled=>L.T("No instalado"),
		ServiceState.Stopped=>L.T("Instalado, detenido"),
		ServiceState.Running=>L.T("En ejecución"),
		ServiceState.Pending=>L.T("Cambiando de estado…"),
		_=>L.T("Desconocido")
	};

	public string LogFolder=>SchedulerPaths.LogFolder;

	[ObservableProperty] private string _lastRunText;
	[ObservableProperty] private string _nextRunText;
	[ObservableProperty] private string _timeSyncText;
	[ObservableProperty] private bool _isRunning;
	[ObservableProperty] private string _progressText;

	/// <summary>
	/// Values are copied as stored; clamping happens only when CurrentSettings builds a new object.
	/// </summary>
	private void LoadSettings()
	{
		var s=SchedulerStore.LoadSettings();
		Mode=s.Mode;
		IntervalMinutes=s.IntervalMinutes;
		ClearAfterDownload=s.ClearAfterDownload;
		TimeSyncEnabled=s.TimeSyncEnabled;
		TimeSyncHour=s.TimeSyncHour;
		MemoryAlertPercent=s.MemoryAlertPercent;
		PushEnabled=s.PushEnabled;
		PushPort=s.PushPort;
	}

	/// <summary>Configuración tal como está en los controles, lista para probar o guardar.</summary>
	public SchedulerSettings CurrentSettings()
		=>new()
	{
		Mode=Mode,
		IntervalMinutes=(int)Math.Clamp(IntervalMinutes??10,1,1440),
		ClearAfterDownload=ClearAfterDownload,
		DatabaseProvider=_dbProvider,
		ConnectionString=_dbProvider=="SqlServer"?ConnectionStrings.Mask(_dbConnection):_dbConnection,
		ProtectedPassword=_dbProvider=="SqlServer"?ProtectPassword(_dbConnection):null,
		TimeSyncEnabled=TimeSyncEnabled,TimeSyncHour=(int)Math.Clamp(TimeSyncHour??3,0,23),
		MemoryAlertPercent=(int)Math.Clamp(MemoryAlertPercent??90,50,100),
		PushEnabled=PushEnabled,PushPort=(int)Math.Clamp(PushPort??8081,1,65535)
	};

	[RelayCommand]
	private void Save()
	{
		try
		{
			// The shared folder must exist before the settings file is written.
			SchedulerPaths.EnsureSharedFolder();
			SchedulerStore.SaveSettings(CurrentSettings());
			// Not awaited: the reconcile continues on its own, and PushStateText changes when it
			// finishes.
			ReconcilePushAsync(CurrentSettings());
			// The Service message uses ServiceRunning from the last Refresh, not a fresh query.
			_status.Info(Mode switch
			{
				AutoDownloadMode.InApp=>L.F("Configuración guardada: la app descargará cada {0} min mientras esté abierta.",CurrentSettings().IntervalMinutes),
				AutoDownloadMode.Service=>ServiceRunning?L.F("Configuración guardada: el servicio descargará cada {0} min.",CurrentSettings().IntervalMinutes):L.T("Configuración guardada. El servicio no está en ejecución: instálelo o inícielo."),
				_=>L.T("Configuración guardada: descarga automática apagada.")
			});
		}
		catch(Exception ex){_status.Error(L.F("No se pudo guardar la configuración: {0}",ex.GetBaseException().Message));}
	}

	[RelayCommand]
	public void Refresh()
	{
		ServiceState=WindowsServiceManager.GetState();
		LoadStatus();
	}

	/// <summary>
	/// Only a Runner of "Servicio" is labeled as the service; any other value shows as App. Off
	/// mode overrides the next-run time, and a device without a memory reading shows "-".
	/// </summary>
	private void LoadStatus()
	{
		var s=SchedulerStore.LoadStatus();
		LastRunText=s.LastRunEndUtc is {} utc
			?L.F("{0:yyyy-MM-dd HH:mm:ss} ({1})",utc.ToLocalTime(),s.Runner=="Servicio"?L.T("Servicio"):L.T("App"))
			:L.T("Todavía no hay descargas automáticas.");
		NextRunText=Mode==AutoDownloadMode.Off?L.T("Descarga automática apagada.")
			:s.NextRunUtc is {} next?L.F("{0:HH:mm:ss}",next.ToLocalTime()):L.T("En cuanto se active.");
		TimeSyncText=s.LastTimeSyncDay is {} day?L.F("{0:yyyy-MM-dd}",day.ToDateTime(TimeOnly.MinValue)):L.T("Nunca");
		Results.Clear();
		foreach(var r in s.Devices)
			Results.Add(new DeviceRunRow(r.Name,r.Ok,r.NewPunches,r.PunchesRead,r.Attempts,r.Message,
				r.AtUtc.ToLocalTime().ToString("HH:mm:ss"),r.MemoryPercent is {} m?$"{m}%":"-"));
	}

	[RelayCommand]
	public async Task RunNowAsync()
	{
		// The guard is shared with SyncTimeNowAsync, so a scheduled call arriving during a manual
		// run returns at once.
		if(IsRunning)return;
		IsRunning=true;
		try
		{
			// Captured by the callback; it stays null when RunOnceAsync returns null, which is
			// reported as another download already running.
			SchedulerStatus? r=null;
			await _status.RunSyncAsync(L.T("Descargar ahora"),[],async(s,ct)=>
			{
				string? current=null;
				// Messages that arrive before the first Connecting callback only update
				// ProgressText, since current is still null.
				var progress=new Progress<string>(m=>
				{
					ProgressText=m;
					if(current!=null)s.Report(current,m);
				});
				r=await Task.Run(()=>new ScheduledDownloader(_drivers,_db,_log).RunOnceAsync(
					CurrentSettings(),"App",progress,ct,
					names=>s.SetClocks(names),
					(name,i,n)=>{current=name;s.Connecting(name,i,n);},
					d=>{if(d.Ok)s.Done(d.Name,d.NewPunches,d.PunchesRead,L.F("{0}: {1} nuevas de {2}",d.Name,d.NewPunches,d.PunchesRead));else s.Fail(d.Name,d.Message);}),ct);
				// Example: two clocks with 5 and 0 new punches, one of which failed, gives "5
				// marcas nuevas en 2 reloj(es); 1 con error."
				await s.FinishAsync(r==null?L.T("Otra descarga ya está en curso; se omite esta vuelta."):L.F("{0} marcas nuevas en {1} reloj(es); {2} con error.",r.Devices.Sum(d=>d.NewPunches),r.Devices.Count,r.Devices.Count(d=>!d.Ok)));
			});
			if(r==null)_status.Info(L.T("Otra descarga ya está en curso; se omite esta vuelta."));
			else if(r.Devices.Any(d=>!d.Ok))_status.Error(L.F("Descarga automática: {0} reloj(es) con error. Vea Automatización.",r.Devices.Count(d=>!d.Ok)));
			else _status.Info(L.F("Descarga automática: {0} marcas nuevas.",r.Devices.Sum(d=>d.NewPunches)));
			LoadStatus();
			if(Downloaded!=null)await Downloaded();
		}
		catch(Exception ex)
		{
			_status.Error(L.F("Descarga automática fallida: {0}",ex.GetBaseException().Message));
		}
		finally
		{
			// Runs after errors too, so the next run is not blocked.
			IsRunning=false;
				ProgressText="";
		}
	}

	[RelayCommand]
	private async Task SyncTimeNowAsync()
	{
		if(IsRunning)return;
		IsRunning=true;
		try
		{
			ProgressText=L.T("Ajustando la hora de los relojes…");
			await _status.RunWithProgressAsync(L.T("Ajustar hora ahora"),async o=>
			{
				// There is no token here, so a sync started from this command cannot be cancelled.
				var results=await Task.Run(()=>DailyTasks.SyncAllClocksAsync(_drivers,_db,_log,
					CancellationToken.None,null,
					(name,i,n)=>o.Step(L.F("Ajustando la hora de {0} ({1} de {2})…",name,i,n)),
					r=>{if(r.Ok)o.Ok(r.Name+": "+r.Message);else o.Fail(r.Name+": "+r.Message);}));
				// Example: three clocks with one failure named A gives "Hora ajustada en 2 de 3
				// reloj(es). Sin respuesta: A". With no clocks, the status bar still reports 0
				// while the session shows that there are no active clocks.
				var problems=results.Where(r=>!r.Ok).ToList();
				string msg;
				if(problems.Count==0)
					_status.Info(msg=L.F("Hora ajustada en {0} reloj(es).",results.Count));
				else
					_status.Error(msg=L.F("Hora ajustada en {0} de {1} reloj(es). Sin respuesta: {2}",
						results.Count-problems.Count,results.Count,
						string.Join(", ",problems.Select(p=>p.Name))));
				LoadStatus();
				await o.FinishAsync(results.Count==0?L.T("No hay relojes activos."):msg);
			});
		}
		finally
		{
			IsRunning=false;
				ProgressText="";
		}
	}

	/// <summary>
	/// Install and start act straight away; stop and uninstall ask first through AskAsync.
	/// </summary>
	[RelayCommand] private Task InstallServiceAsync()=>ServiceActionAsync(WindowsServiceManager.InstallOrUpdateAsync,L.T("Servicio instalado/actualizado."));
	[RelayCommand] private Task StartServiceAsync()=>ServiceActionAsync(WindowsServiceManager.StartAsync,L.T("Servicio iniciado."));
	[RelayCommand]
	private async Task StopServiceAsync()
	{
		if(!await AskAsync(L.T("Detener el servicio"),L.T("Mientras el servicio esté detenido no se descargarán marcas con la app cerrada. ¿Detenerlo?"),L.T("Detener")))return;
		await ServiceActionAsync(WindowsServiceManager.StopAsync,L.T("Servicio detenido."));
	}
	[RelayCommand]
	private async Task UninstallServiceAsync()
	{
		if(!await AskAsync(L.T("Desinstalar el servicio"),L.T("Se quitará el servicio de Windows. Las marcas ya descargadas no se borran. ¿Desinstalarlo?"),L.T("Desinstalar")))return;
		await ServiceActionAsync(WindowsServiceManager.UninstallAsync,L.T("Servicio desinstalado."));
	}

	/// <summary>
	/// Set by the view; when it is null, AskAsync treats every question as confirmed.
	/// </summary>
	public Func<string,string,string,Task<bool>>? ConfirmAsync{get;set;}
	private Task<bool> AskAsync(string title,string message,string ok)
		=>ConfirmAsync?.Invoke(title,message,ok)??Task.FromResult(true);

	private async Task ServiceActionAsync(Func<Task<string?>> action,string ok)
	{
		Save(); // El servicio lee la configuración guardada en los archivos.
		// A null result means the action succeeded; Save has already posted its own message before
		// this one.
		var error=await action();
		await Task.Delay(1500); // El administrador de servicios tarda en reflejar el cambio.
		Refresh();
		if(error==null)_status.Info(ok);
		else _status.Error(error);
	}

	[RelayCommand]
	private void OpenLogs()
	{
		try
		{
			// Created first so Explorer opens an existing folder; the path is quoted for spaces.
			Directory.CreateDirectory(SchedulerPaths.LogFolder);
			System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("explorer.exe",$"\"{SchedulerPaths.LogFolder}\"")
			{UseShellExecute=true});
		}
		catch(Exception ex){_status.Error(ex.GetBaseException().Message);}
	}

	/// <summary>
	/// The first reconcile uses the stored settings, not the controls. Each 30-second tick then
	/// rereads the settings and downloads only in InApp mode, when no run has been recorded or the
	/// interval has elapsed. Example: with a 10-minute interval, the run starts on the first tick
	/// at or after 10 minutes, up to 30 s late.
	/// </summary>
	public void StartInAppScheduler()
	{
		_loop?.Cancel();
		_loop=new CancellationTokenSource();
		var ct=_loop.Token;
		_ = Task.Run(async()=>
		{
			// El puerto PUSH prende en cuanto arranca el ciclo, no solo en la próxima vuelta.
			try{await ReconcilePushAsync(SchedulerStore.LoadSettings());}
			catch(Exception ex){_log.Write("App PUSH: "+ex.GetBaseException().Message);}
			using var timer=new PeriodicTimer(TimeSpan.FromSeconds(30));
			// Cancelling the token makes WaitForNextTickAsync throw outside the try, which ends
			// the loop task.
			while(await timer.WaitForNextTickAsync(ct).ConfigureAwait(false))
			{
				try
				{
					var s=SchedulerStore.LoadSettings();
					await ReconcilePushAsync(s);
					if(s.Mode!=AutoDownloadMode.InApp)continue;
					var status=SchedulerStore.LoadStatus();
					var elapsed=status.LastRunEndUtc is {} last?DateTime.UtcNow-last:(TimeSpan?)null;
					if(elapsed==null||elapsed>=s.Interval)
						await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(RunNowAsync);
					// The status is read again because the download just before may have rewritten
					// it.
					if(DailyTasks.IsTimeSyncDue(s,SchedulerStore.LoadStatus(),DateTime.Now))
						await DailyTasks.RunIfDueAsync(_drivers,_db,s,_log,ct);
				}
				catch(OperationCanceledException){return;}
				catch(Exception ex){_log.Write("App: "+ex.GetBaseException().Message);}
			}
		},ct);
	}

	/// <summary>
	/// Refreshes the state text and the status without querying the service again.
	/// </summary>
	private void RefreshTexts()
	{
		OnPropertyChanged(nameof(ServiceStateText));
		LoadStatus();
	}
}
