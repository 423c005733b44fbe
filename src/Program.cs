using System;
using System.Threading.Tasks;

namespace DiskCloner
{
	public static partial class Program
	{
		/// <summary>
		/// Effet d'attente : un halo qui « respire » autour du point de statut + une opacité pulsante sur la pastille.
		/// </summary>
		private static void BusyPulse(bool on)
		{
			// Runs only on a real state change. The pill refresh calls this every 400 ms tick, and
			// restarting the Forever animations each time would reset their phase.
			if (_busyRing == null || on == _busyPulsing)
				return;
			_busyPulsing = on;
			System.Windows.Media.ScaleTransform st = _busyRing.RenderTransform as System.Windows.Media.ScaleTransform;
			if (on)
			{
				_busyRing.Visibility = System.Windows.Visibility.Visible;
				var grow = new System.Windows.Media.Animation.DoubleAnimation(1, 1.4, TimeSpan.FromMilliseconds(1100))
				{
					RepeatBehavior = System.Windows.Media.Animation.RepeatBehavior.Forever
				};
				if (st != null)
				{
					st.BeginAnimation(System.Windows.Media.ScaleTransform.ScaleXProperty, grow);
					st.BeginAnimation(System.Windows.Media.ScaleTransform.ScaleYProperty, grow.Clone());
				}
				_busyRing.BeginAnimation(System.Windows.UIElement.OpacityProperty,
					new System.Windows.Media.Animation.DoubleAnimation(0.9, 0, TimeSpan.FromMilliseconds(1100))
					{
						RepeatBehavior = System.Windows.Media.Animation.RepeatBehavior.Forever
					});
				_busyStatusPill.BeginAnimation(System.Windows.UIElement.OpacityProperty,
					new System.Windows.Media.Animation.DoubleAnimation(1.0, 0.70, TimeSpan.FromMilliseconds(550))
					{
						AutoReverse = true,
						RepeatBehavior = System.Windows.Media.Animation.RepeatBehavior.Forever
					});
			}
			else
			{
				if (st != null)
				{
					// Passing null removes the animation, so the property falls back to its base
					// value.
					st.BeginAnimation(System.Windows.Media.ScaleTransform.ScaleXProperty, null);
					st.BeginAnimation(System.Windows.Media.ScaleTransform.ScaleYProperty, null);
				}
				_busyRing.BeginAnimation(System.Windows.UIElement.OpacityProperty, null);
				_busyStatusPill.BeginAnimation(System.Windows.UIElement.OpacityProperty, null);
				_busyRing.Visibility = System.Windows.Visibility.Collapsed;
				// Base opacity is reset after the pill animation is removed so the pill does not
				// stay dimmed.
				_busyStatusPill.Opacity = 1;
			}
		}

		/// <summary>
		/// Rafraîchit la pastille (libellé/texte + mini-barre). Elle reste masquée tant que la vue de travail est
		/// affichée (RcOverlayShown).
		/// </summary>
		private static void BusyPillRefresh()
		{
			// Does nothing outside a busy period, so a late timer tick cannot show the pill.
			if (_busyStatusPill == null || !_isBusy)
				return;
			string label; double frac;
			bool rc = RcPillState(out label, out frac);
			// Hidden while the work view is shown, with its pulse stopped.
			if (rc && RcOverlayShown())
			{
				_busyStatusPill.Visibility = System.Windows.Visibility.Collapsed;
				BusyPulse(false);
				return;
			}
			_busyStatusPill.Visibility = System.Windows.Visibility.Visible;
			if (!rc)
			{
				_busyStatusLabel.Text = "Travail en cours";
				_busyStatusDotsText.Text = new string('.', _busyDotsN);
				_busyMiniBar.Visibility = System.Windows.Visibility.Collapsed;
				// The generic state is not clickable, and only the work-state pill takes clicks.
				_busyStatusPill.IsHitTestVisible = false;
				_busyStatusPill.Cursor = null;
				BusyPulse(false);
				return;
			}
			_busyStatusLabel.Text = label;
			_busyStatusDotsText.Text = "";
			// A negative frac means no known progress, so the mini-bar is hidden.
			if (frac >= 0)
			{
				_busyMiniBar.Visibility = System.Windows.Visibility.Visible;
				// The small addend keeps both star weights above zero at the ends. For example,
				// frac 0.25 gives 25.0001* done and 75.0001* rest, and frac 1 gives 100.0001* and
				// 0.0001*.
				_busyMiniDone.Width = new System.Windows.GridLength(frac * 100 + 0.0001, System.Windows.GridUnitType.Star);
				_busyMiniRest.Width = new System.Windows.GridLength((1 - frac) * 100 + 0.0001, System.Windows.GridUnitType.Star);
			}
			else
				_busyMiniBar.Visibility = System.Windows.Visibility.Collapsed;
			_busyStatusPill.IsHitTestVisible = true;
			_busyStatusPill.Cursor = System.Windows.Input.Cursors.Hand;
			BusyPulse(AnimOk);
		}

		private static void SetBusyStatusPill(bool on)
		{
			if (_busyStatusPill == null)
				return;
			if (on)
			{
				_busyDotsN = 0;
				if (_busyStatusDotsText != null) _busyStatusDotsText.Text = "";
				_busyStatusPill.Visibility = System.Windows.Visibility.Visible;
				if (_busyStatusTimer == null)
				{
					_busyStatusTimer = new System.Windows.Threading.DispatcherTimer();
					_busyStatusTimer.Interval = TimeSpan.FromMilliseconds(400);
					_busyStatusTimer.Tick += delegate
					{
						// Cycles the dot count through 0, 1, 2, 3.
						_busyDotsN = (_busyDotsN + 1) % 4;
						try { BusyPillRefresh(); }
						catch { /* contenu non critique : s'il n'est pas prêt, le tick suivant rattrape */ }
					};
				}
				_busyStatusTimer.Start();
				try { BusyPillRefresh(); }
				catch { }
			}
			else
			{
				if (_busyStatusTimer != null) _busyStatusTimer.Stop();
				BusyPulse(false);
				_busyStatusPill.Visibility = System.Windows.Visibility.Collapsed;
				if (_busyStatusDotsText != null) _busyStatusDotsText.Text = "";
			}
		}

		[STAThread]
		public static void Main(string[] args)
		{
			try
			{
				RunApp(args);
			}
			catch (Exception ex)
			{
				StartupCrash.Report(ex);
			}
		}

		/// <summary>
		/// RunApp stays a separate, non-inlined method so that failures while resolving the types
		/// it uses surface inside Main's try and reach StartupCrash.Report.
		/// </summary>
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		private static void RunApp(string[] args)
		{
			StartupTrace.Log("Demarrage (WinPE=" + StartupTrace.IsWinPE + ", .NET " + Environment.Version + ")");
			AppDomain.CurrentDomain.ProcessExit += delegate { StartupTrace.Log("Fin du processus"); };
			AppDomain.CurrentDomain.UnhandledException += delegate(object s, UnhandledExceptionEventArgs e)
			{
				StartupTrace.Log("Exception non geree : " + e.ExceptionObject);
				StartupCrash.Report(e.ExceptionObject as Exception);
			};

			if (StartupTrace.IsWinPE)
			{
				try
				{
					// PE ne certifie pas DirectX : rendu logiciel, bien plus rapide au démarrage et nettement plus fluide.
					System.Windows.Media.RenderOptions.ProcessRenderMode = System.Windows.Interop.RenderMode.SoftwareOnly;
					StartupTrace.Log("Rendu logiciel active");
				}
				catch (Exception erd) { StartupTrace.Log("Rendu logiciel impossible : " + erd.Message); }
			}
			try
			{
				// Lowers the default frame rate of every timeline to 30. Overriding the metadata a
				// second time throws, hence the empty catch.
				System.Windows.Media.Animation.Timeline.DesiredFrameRateProperty.OverrideMetadata(
					typeof(System.Windows.Media.Animation.Timeline),
					new System.Windows.FrameworkPropertyMetadata(30));
			}
			catch { }

			// Amorce la détection des disques EN TÂCHE DE FOND dès maintenant : pendant que WPF démarre et
			// (le cas échéant) pendant l'activation de licence, les disques sont déjà détectés.
			_earlyDisks = Task.Run(() => DiskService.GetDisks());

			System.Windows.Application app = new System.Windows.Application();
			// Explicit shutdown is required here: the PE clone and the license lock open windows
			// of their own, and closing them must not end the application before the main window
			// exists.
			app.ShutdownMode = System.Windows.ShutdownMode.OnExplicitShutdown;
			app.DispatcherUnhandledException += delegate(object s, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
			{
				RecoverFromUnexpectedError(e.Exception);
				e.Handled = true;
			};
			ScreenFit.Install();              // taille du panneau adaptée à la résolution (PE incluse)

			// Clonage PE en attente : exécuté puis on quitte.
			if (TryRunPendingPeClone(app))
			{
				StartupTrace.Log("Clonage PE terminé");
				return;
			}

			// Activation : si aucune licence valide n'est obtenue, on quitte proprement.
			StartupTrace.Log("Verification de la licence");
			// Command-line modes are honored only after activation has succeeded.
			if (!RunActivationFlow()) { StartupTrace.Log("Licence non activee : fermeture demandee"); return; }
			if (args.Length > 0 && args[0] == "--bcd-selftest") { RunBcdSelfTestAndExit(); return; }
			if (args.Length > 0 && args[0] == "--render") { LoadWindow(); RenderPreviews(args.Length > 1 ? args[1] : "."); return; }
			StartupTrace.Log("Licence valide : chargement de la fenetre principale");
			LoadWindow();
			StartupTrace.Log("Fenetre principale chargee");
			StartLicenseWatch();
			HookTechWelcome();
			// Fermer la fenêtre principale termine l'application.
			StartupTrace.Log("Lancement de la boucle principale");
			app.MainWindow = _window;
			// The shutdown mode switches to main-window close only once _window is set as
			// MainWindow and about to run.
			app.ShutdownMode = System.Windows.ShutdownMode.OnMainWindowClose;
			app.Run(_window);
			StartupTrace.Log("Boucle principale terminee");
		}

		private static bool EnsureLicensed()
		{
			LicenseCore.LicenseInfo cur = LicenseStorage.LoadAndValidate();
			if (cur.IsValid) return true;
			return RunActivationFlow();
		}

		/// <summary>
		/// Boucle d'activation : renvoie true dès qu'une licence valide est présente, false si l'écran de verrou
		/// est abandonné.
		/// </summary>
		private static bool RunActivationFlow()
		{
			// Garde de ré-entrance : ne jamais ouvrir un 2ᵉ verrou licence par-dessus un déjà affiché.
			if (_licenseDialogOpen) return false;

			// PE : une clé de licence peut être présente sur la clé USB ou sur un disque local.
			if (StartupTrace.IsWinPE && !LicenseStorage.LoadAndValidate().IsValid)
			{
				try { LicenseActivator.TryActivateFromDrives(); }
				catch { }
			}

			// Loops until a valid license is stored or the lock dialog reports no retry.
			while (true)
			{
				LicenseCore.LicenseInfo cur = LicenseStorage.LoadAndValidate();
				if (cur.IsValid) return true;
				bool retry = ShowLicenseLockDialog(cur);
				if (!retry) return false;
			}
		}

		/// <summary>Surveillance de l'état de licence : à chaque changement (OnlineLicense.StateChanged) et
		/// toutes les 45 s, hors opération en cours. Si la licence n'est plus valide et n'est pas réactivée,
		/// la fenêtre principale est fermée.</summary>
		private static void StartLicenseWatch()
		{
			OnlineLicense.StateChanged += delegate
			{
				try
				{
					if (_window == null) return;
					_window.Dispatcher.BeginInvoke(new Action(delegate
					{
						// Never reopen the lock during an operation or over an open lock. The next
						// event or the 45 s tick checks again.
						if (_isBusy || _licenseDialogOpen) return;
						if (LicenseStorage.LoadAndValidate().IsValid) return;
						// A false result also covers the lock being abandoned, and in that case
						// the main window is closed.
						if (!RunActivationFlow() && _window != null)
							_window.Close();
					}));
				}
				catch { /* dispatcher fermé : le watchdog 45 s rattrape */ }
			};
			LicenseActivator.HeartbeatInBackground();
			_licenseTimer = new System.Windows.Threading.DispatcherTimer();
			_licenseTimer.Interval = TimeSpan.FromSeconds(45);
			_licenseTimer.Tick += delegate
			{
				if (_isBusy || _licenseDialogOpen) return;            // ne jamais fermer au milieu d'un clonage/restauration
				if (LicenseStorage.LoadAndValidate().IsValid) return;
				// Filet toutes les 45 s (événement manqué).
				if (!RunActivationFlow() && _window != null)
					_window.Close();
			};
			_licenseTimer.Start();
		}

		/// <summary>
		/// Affiche l'écran de verrou ; la garde _licenseDialogOpen empêche une ouverture en double.
		/// </summary>
		private static bool ShowLicenseLockDialog(LicenseCore.LicenseInfo lic)
		{
			_licenseDialogOpen = true;
			try
			{
				return BuildAndShowLicenseLock(lic);
			}
			finally
			{
				_licenseDialogOpen = false; // garde relâchée à toute sortie
			}
		}

		private static bool BuildAndShowLicenseLock(LicenseCore.LicenseInfo lic)
		{
			Func<bool> result;
			System.Windows.Window dlg = BuildLicenseLockDialog(lic, out result);
			dlg.ShowDialog();
			// The result is read only after the modal dialog has closed.
			return result();
		}
	}
}
