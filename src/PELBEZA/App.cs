/*
 * Builds a Revit ribbon tab of command buttons at startup, then keeps their look in step with
 * filter entries, device-identity changes and a background update check. OnStartup creates eleven
 * panels and keeps every panel except the first in a static list. It loads the filter entries
 * before the first filter pass, which hides listed panels or items and greys and re-tooltips the
 * other items it matches. Device and update callbacks are posted onto the dispatcher captured at
 * startup, where they either grey every listed item or rewrite the status button. Original icons
 * and tooltips are snapshotted the first time a button is greyed, so RefreshRibbonState can
 * restore them before filtering again.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Autodesk.Revit.UI;
using App.Resources;
using Alignment;
using WallSplitting;

namespace PELBEZA
{
    /// <summary>
    /// Revit add-in entry point. All of its state is static, so the instance methods run by Revit
    /// and the public static refresh and status methods work on the same panels, buttons and
    /// snapshots.
    /// </summary>
    public class App : IExternalApplication
    {
        private const string AppName = "PELBEZA";

        /// <summary>
        /// Guards the window Loaded class handler so it is registered at most once. Because the
        /// field is static, the guard covers every instance of this class in the process.
        /// </summary>
        private static bool _loadedHandlerInstalled;
        /// <summary>
        /// Button in the last panel whose text, tooltip and description the update and status
        /// methods rewrite. It is null if AddItem did not return a PushButton, and every method
        /// that writes to it checks for that first.
        /// </summary>
        private static PushButton _statusButton;
        /// <summary>
        /// Status button caption as first created, kept so ResetStatusText can put it back after an
        /// update message has replaced it. It stays null when the status button is null.
        /// </summary>
        private static string _baseButtonText;
        /// <summary>
        /// Dispatcher of the thread that ran OnStartup. Both install methods assign it, and their
        /// callbacks queue ribbon changes on it with BeginInvoke.
        /// </summary>
        private static System.Windows.Threading.Dispatcher _dispatcher;
        /// <summary>
        /// Panels walked by the filter and lock passes. The first panel is not in this list, so its
        /// button is never hidden, greyed or re-tooltipped by this class.
        /// </summary>
        private static List<RibbonPanel> _panels;
        /// <summary>
        /// Original large image, small image and tooltip for each greyed button. An entry is added
        /// only the first time LockItem touches a button and is never removed, so restores always
        /// go back to the ungreyed values.
        /// </summary>
        private static readonly Dictionary<RibbonButton, ButtonSnapshot> ButtonSnapshots = new Dictionary<RibbonButton, ButtonSnapshot>();

        /// <summary>
        /// Plain holder for the three values that RestoreButtons writes back onto a button.
        /// </summary>
        private sealed class ButtonSnapshot
        {
            public ImageSource LargeImage;
            public ImageSource SmallImage;
            public string ToolTipText;
        }

        public Result OnStartup(UIControlledApplication e)
        {
            // Creating a tab whose name already exists throws. The empty catch lets startup carry
            // on and add the panels to the existing tab.
            try { e.CreateRibbonTab(StringTable.TabName()); } catch { }

            // Every button's command class is loaded from this same assembly file.
            string assemblyPath = Assembly.GetExecutingAssembly().Location;

            // The first panel takes the tab name as its own name and is left out of _panels below.
            RibbonPanel panel1 = e.CreateRibbonPanel(StringTable.TabName(), StringTable.TabName());
            // Each caption is two strings joined by Environment.NewLine, giving a two-line label.
            // Images are read from files beside the assembly and may be null.
            panel1.AddItem(new PushButtonData(StringTable.Button01Name(), StringTable.Button01Text() + Environment.NewLine + StringTable.Button01Text2(), assemblyPath, StringTable.Button01Command())
            {
                ToolTip = StringTable.Button01ToolTip(),
                LongDescription = StringTable.AlternateDescription(),
                LargeImage = LoadImage(StringTable.Button01LargeImage()),
                Image = LoadImage(StringTable.Button01Image())
            });

            RibbonPanel panel2 = e.CreateRibbonPanel(StringTable.TabName(), StringTable.Panel2Name());
            panel2.AddItem(new PushButtonData(StringTable.Button02Name(), StringTable.SharedTextA() + Environment.NewLine + StringTable.Button02Text2(), assemblyPath, StringTable.Button02Command())
            {
                ToolTip = StringTable.Button02ToolTip(),
                LongDescription = StringTable.DefaultDescription(),
                LargeImage = LoadImage(StringTable.Button02LargeImage()),
                Image = LoadImage(StringTable.Button02Image())
            });
            panel2.AddItem(new PushButtonData(StringTable.Button03Name(), StringTable.Button03Text() + Environment.NewLine + StringTable.Button03Text2(), assemblyPath, StringTable.Button03Command())
            {
                ToolTip = StringTable.Button03ToolTip(),
                LongDescription = StringTable.DefaultDescription(),
                LargeImage = LoadImage(StringTable.Button03LargeImage()),
                Image = LoadImage(StringTable.Button03Image())
            });
            panel2.AddItem(new PushButtonData(StringTable.Button04Name(), StringTable.SharedTextA() + Environment.NewLine + StringTable.Button04Text2(), assemblyPath, StringTable.Button04Command())
            {
                ToolTip = StringTable.Button04ToolTip(),
                LongDescription = StringTable.DefaultDescription(),
                LargeImage = LoadImage(StringTable.Button04LargeImage()),
                Image = LoadImage(StringTable.Button04Image())
            });
            panel2.AddItem(new PushButtonData(StringTable.Button05Name(), StringTable.Button05Text() + Environment.NewLine + StringTable.Button05Text2(), assemblyPath, StringTable.Button05Command())
            {
                ToolTip = StringTable.Button05ToolTip(),
                LongDescription = StringTable.DefaultDescription(),
                LargeImage = LoadImage(StringTable.Button05LargeImage()),
                Image = LoadImage(StringTable.Button05Image())
            });
            panel2.AddItem(new PushButtonData(StringTable.Button06Name(), StringTable.SharedTextB() + Environment.NewLine + StringTable.SharedTextA(), assemblyPath, StringTable.Button06Command())
            {
                ToolTip = StringTable.Button06ToolTip(),
                LongDescription = StringTable.DefaultDescription(),
                LargeImage = LoadImage(StringTable.Button06LargeImage()),
                Image = LoadImage(StringTable.Button06Image())
            });
            panel2.AddItem(new PushButtonData(StringTable.Button07Name(), StringTable.Button07Text() + Environment.NewLine + StringTable.SharedTextA(), assemblyPath, StringTable.Button07Command())
            {
                ToolTip = StringTable.Button07ToolTip(),
                LongDescription = StringTable.DefaultDescription(),
                LargeImage = LoadImage(StringTable.Button07LargeImage()),
                Image = LoadImage(StringTable.Button07Image())
            });
            panel2.AddItem(new PushButtonData(StringTable.Button08Name(), StringTable.Button08Text() + Environment.NewLine + StringTable.Button08Text2(), assemblyPath, StringTable.Button08Command())
            {
                ToolTip = StringTable.Button08ToolTip(),
                LongDescription = StringTable.DefaultDescription(),
                LargeImage = LoadImage(StringTable.Button08LargeImage()),
                Image = LoadImage(StringTable.Button08Image())
            });

            RibbonPanel panel3 = e.CreateRibbonPanel(StringTable.TabName(), StringTable.Panel3Name());
            panel3.AddItem(new PushButtonData(StringTable.Button09Name(), StringTable.Button09Text() + Environment.NewLine + StringTable.Panel3Name(), assemblyPath, StringTable.Button09Command())
            {
                ToolTip = StringTable.Button09ToolTip(),
                LongDescription = StringTable.DefaultDescription(),
                LargeImage = LoadImage(StringTable.Button09LargeImage()),
                Image = LoadImage(StringTable.Button09Image())
            });
            panel3.AddItem(new PushButtonData(StringTable.Button10Name(), StringTable.Button10Text() + Environment.NewLine + StringTable.Button10Text2(), assemblyPath, StringTable.Button10Command())
            {
                ToolTip = StringTable.Button10ToolTip(),
                LongDescription = StringTable.AlternateDescription(),
                LargeImage = LoadImage(StringTable.Button10LargeImage()),
                Image = LoadImage(StringTable.Button10Image())
            });

            RibbonPanel panel4 = e.CreateRibbonPanel(StringTable.TabName(), StringTable.Panel4Name());
            panel4.AddItem(new PushButtonData(StringTable.Button11Name(), StringTable.Button11Text() + Environment.NewLine + StringTable.Button11Text2(), assemblyPath, StringTable.Button11Command())
            {
                ToolTip = StringTable.Button11ToolTip(),
                LongDescription = StringTable.DefaultDescription(),
                LargeImage = LoadImage(StringTable.Button11LargeImage()),
                Image = LoadImage(StringTable.Button11Image())
            });

            RibbonPanel panel5 = e.CreateRibbonPanel(StringTable.TabName(), StringTable.Panel5Name());
            panel5.AddItem(new PushButtonData(StringTable.Button12Name(), StringTable.SharedTextC() + Environment.NewLine + StringTable.Button12Text2(), assemblyPath, StringTable.Button12Command())
            {
                ToolTip = StringTable.Button12ToolTip(),
                LongDescription = StringTable.DefaultDescription(),
                LargeImage = LoadImage(StringTable.Button12LargeImage()),
                Image = LoadImage(StringTable.Button12Image())
            });
            panel5.AddItem(new PushButtonData(StringTable.Button13Name(), StringTable.SharedTextC() + Environment.NewLine + StringTable.Button13Text2(), assemblyPath, StringTable.Button13Command())
            {
                ToolTip = StringTable.Button13ToolTip(),
                LongDescription = StringTable.DefaultDescription(),
                LargeImage = LoadImage(StringTable.Button13LargeImage()),
                Image = LoadImage(StringTable.Button13Image())
            });
            panel5.AddItem(new PushButtonData(StringTable.Button14Name(), StringTable.SharedTextC() + Environment.NewLine + StringTable.Button14Text2(), assemblyPath, StringTable.Button14Command())
            {
                ToolTip = StringTable.Button14ToolTip(),
                LongDescription = StringTable.DefaultDescription(),
                LargeImage = LoadImage(StringTable.Button14LargeImage()),
                Image = LoadImage(StringTable.Button14Image())
            });
            panel5.AddItem(new PushButtonData(StringTable.Button15Name(), StringTable.Button15Text() + Environment.NewLine + StringTable.Button15Text2(), assemblyPath, StringTable.Button15Command())
            {
                ToolTip = StringTable.Button15ToolTip(),
                LongDescription = StringTable.AlternateDescription(),
                LargeImage = LoadImage(StringTable.Button15LargeImage()),
                Image = LoadImage(StringTable.Button15Image())
            });

            RibbonPanel panel6 = e.CreateRibbonPanel(StringTable.TabName(), StringTable.Panel6Name());
            panel6.AddItem(new PushButtonData(StringTable.Button16Name(), StringTable.Button16Text() + Environment.NewLine + StringTable.Button16Text2(), assemblyPath, StringTable.Button16Command())
            {
                ToolTip = StringTable.Button16ToolTip(),
                LongDescription = StringTable.AlternateDescription(),
                LargeImage = LoadImage(StringTable.Button16LargeImage()),
                Image = LoadImage(StringTable.Button16Image())
            });

            RibbonPanel panel7 = e.CreateRibbonPanel(StringTable.TabName(), StringTable.Panel7Name());
            // Caption with no NewLine, so this button has a single-line label.
            panel7.AddItem(new PushButtonData(StringTable.Button17Name(), StringTable.Button17Text(), assemblyPath, StringTable.Button17Command())
            {
                ToolTip = StringTable.Button17ToolTip(),
                LongDescription = StringTable.Button17Description(),
                LargeImage = LoadImage(StringTable.Button17LargeImage()),
                Image = LoadImage(StringTable.Button17Image())
            });
            panel7.AddItem(new PushButtonData(StringTable.Button18Name(), StringTable.Button18Text() + Environment.NewLine + StringTable.Button18Text2(), assemblyPath, StringTable.Button18Command())
            {
                ToolTip = StringTable.Button18ToolTip(),
                LongDescription = StringTable.DefaultDescription(),
                LargeImage = LoadImage(StringTable.Button18LargeImage()),
                Image = LoadImage(StringTable.Button18Image())
            });
            panel7.AddItem(new PushButtonData(StringTable.Button19Name(), StringTable.SharedTextD() + Environment.NewLine + StringTable.Button19Text2(), assemblyPath, StringTable.Button19Command())
            {
                ToolTip = StringTable.Button19ToolTip(),
                LongDescription = StringTable.DefaultDescription(),
                LargeImage = LoadImage(StringTable.Button19LargeImage()),
                Image = LoadImage(StringTable.Button19Image())
            });
            panel7.AddItem(new PushButtonData(StringTable.Button20Name(), StringTable.SharedTextA() + Environment.NewLine + StringTable.Button20Text2(), assemblyPath, StringTable.Button20Command())
            {
                ToolTip = StringTable.Button20ToolTip(),
                LongDescription = StringTable.DefaultDescription(),
                LargeImage = LoadImage(StringTable.Button17LargeImage()),
                Image = LoadImage(StringTable.Button17Image())
            });
            panel7.AddItem(new PushButtonData(StringTable.Button21Name(), StringTable.Button21Text() + Environment.NewLine + StringTable.Button21Text2(), assemblyPath, StringTable.Button21Command())
            {
                ToolTip = StringTable.Button21ToolTip(),
                LongDescription = StringTable.DefaultDescription(),
                LargeImage = LoadImage(StringTable.Button21LargeImage()),
                Image = LoadImage(StringTable.Button21Image())
            });
            panel7.AddItem(new PushButtonData(StringTable.Button22Name(), StringTable.SharedTextD() + Environment.NewLine + StringTable.Button22Text2(), assemblyPath, StringTable.Button22Command())
            {
                ToolTip = StringTable.Button22ToolTip(),
                LongDescription = StringTable.DefaultDescription(),
                LargeImage = LoadImage(StringTable.Button22LargeImage()),
                Image = LoadImage(StringTable.Button22Image())
            });

            RibbonPanel panel8 = e.CreateRibbonPanel(StringTable.TabName(), StringTable.Panel8Name());
            panel8.AddItem(new PushButtonData(StringTable.Button23Name(), StringTable.Button23Text(), assemblyPath, StringTable.Button23Command())
            {
                ToolTip = StringTable.Button23ToolTip(),
                LongDescription = StringTable.DefaultDescription(),
                LargeImage = LoadImage(StringTable.Button23LargeImage()),
                Image = LoadImage(StringTable.Button23Image())
            });
            panel8.AddItem(new PushButtonData(StringTable.Button24Name(), StringTable.Button24Text() + Environment.NewLine + StringTable.Button24Text2(), assemblyPath, StringTable.Button24Command())
            {
                ToolTip = StringTable.Button24ToolTip(),
                LongDescription = StringTable.DefaultDescription(),
                LargeImage = LoadImage(StringTable.Button24LargeImage()),
                Image = LoadImage(StringTable.Button24Image())
            });
            panel8.AddItem(new PushButtonData(StringTable.Button25Name(), StringTable.Button25Text(), assemblyPath, StringTable.Button25Command())
            {
                ToolTip = StringTable.Button25ToolTip(),
                LongDescription = StringTable.DefaultDescription(),
                LargeImage = LoadImage(StringTable.Button25LargeImage()),
                Image = LoadImage(StringTable.Button25Image())
            });
            panel8.AddItem(new PushButtonData(StringTable.Button26Name(), StringTable.Button26Text(), assemblyPath, StringTable.Button26Command())
            {
                ToolTip = StringTable.Button26ToolTip(),
                LongDescription = StringTable.DefaultDescription(),
                LargeImage = LoadImage(StringTable.Button26LargeImage()),
                Image = LoadImage(StringTable.Button26Image())
            });
            panel8.AddItem(new PushButtonData(StringTable.Button27Name(), StringTable.Button27Text() + Environment.NewLine + StringTable.SharedTextE(), assemblyPath, StringTable.Button27Command())
            {
                ToolTip = StringTable.Button27ToolTip(),
                LongDescription = StringTable.DefaultDescription(),
                LargeImage = LoadImage(StringTable.Button27LargeImage()),
                Image = LoadImage(StringTable.Button27Image())
            });
            panel8.AddItem(new PushButtonData(StringTable.Button28Name(), StringTable.SharedTextB() + Environment.NewLine + StringTable.Button28Text2(), assemblyPath, StringTable.Button28Command())
            {
                ToolTip = StringTable.Button28ToolTip(),
                LongDescription = StringTable.DefaultDescription(),
                LargeImage = LoadImage(StringTable.Button28LargeImage()),
                Image = LoadImage(StringTable.Button28Image())
            });
            panel8.AddItem(new PushButtonData(StringTable.Button29Name(), StringTable.Button29Text() + Environment.NewLine + StringTable.SharedTextE(), assemblyPath, StringTable.Button29Command())
            {
                ToolTip = StringTable.Button29ToolTip(),
                LongDescription = StringTable.AlternateDescription(),
                LargeImage = LoadImage(StringTable.Button29LargeImage()),
                Image = LoadImage(StringTable.Button29Image())
            });
            panel8.AddItem(new PushButtonData(StringTable.Button30Name(), StringTable.Button30Text(), assemblyPath, StringTable.Button30Command())
            {
                ToolTip = StringTable.Button30ToolTip(),
                LongDescription = StringTable.AlternateDescription(),
                LargeImage = LoadImage(StringTable.Button30LargeImage()),
                Image = LoadImage(StringTable.Button30Image())
            });

            RibbonPanel panel9 = e.CreateRibbonPanel(StringTable.TabName(), StringTable.Panel9Name());
            panel9.AddItem(new PushButtonData(StringTable.Button31Name(), StringTable.Button31Text() + Environment.NewLine + StringTable.Button31Text2(), assemblyPath, StringTable.Button31Command())
            {
                ToolTip = StringTable.Button31ToolTip(),
                LongDescription = StringTable.DefaultDescription(),
                LargeImage = LoadImage(StringTable.Button31LargeImage()),
                Image = LoadImage(StringTable.Button31Image())
            });
            panel9.AddItem(new PushButtonData(StringTable.Button32Name(), StringTable.Button32Text() + Environment.NewLine + StringTable.SharedTextG(), assemblyPath, StringTable.Button32Command())
            {
                ToolTip = StringTable.Button32ToolTip(),
                LongDescription = StringTable.DefaultDescription(),
                LargeImage = LoadImage(StringTable.Button32LargeImage()),
                Image = LoadImage(StringTable.Button32Image())
            });
            panel9.AddItem(new PushButtonData(StringTable.Button33Name(), StringTable.Button33Text() + Environment.NewLine + StringTable.SharedTextF(), assemblyPath, StringTable.Button33Command())
            {
                ToolTip = StringTable.Button33ToolTip(),
                LongDescription = StringTable.DefaultDescription(),
                LargeImage = LoadImage(StringTable.Button33LargeImage()),
                Image = LoadImage(StringTable.Button33Image())
            });
            panel9.AddItem(new PushButtonData(StringTable.Button34Name(), StringTable.SharedTextG() + Environment.NewLine + StringTable.Button34Text2(), assemblyPath, StringTable.Button34Command())
            {
                ToolTip = StringTable.Button34ToolTip(),
                LongDescription = StringTable.DefaultDescription(),
                LargeImage = LoadImage(StringTable.Button34LargeImage()),
                Image = LoadImage(StringTable.Button34Image())
            });
            panel9.AddItem(new PushButtonData(StringTable.Button35Name(), StringTable.Button35Text() + Environment.NewLine + StringTable.SharedTextF(), assemblyPath, StringTable.Button35Command())
            {
                ToolTip = StringTable.Button35ToolTip(),
                LongDescription = StringTable.DefaultDescription(),
                LargeImage = LoadImage(StringTable.Button35LargeImage()),
                Image = LoadImage(StringTable.Button35Image())
            });
            panel9.AddItem(new PushButtonData(StringTable.Button36Name(), StringTable.Button36Text() + Environment.NewLine + StringTable.Button36Text2(), assemblyPath, StringTable.Button36Command())
            {
                ToolTip = StringTable.Button36ToolTip(),
                LongDescription = StringTable.AlternateDescription(),
                LargeImage = LoadImage(StringTable.Button36LargeImage()),
                Image = LoadImage(StringTable.Button36Image())
            });
            panel9.AddItem(new PushButtonData(StringTable.Button37Name(), StringTable.Button37Text() + Environment.NewLine + StringTable.Button37Text2(), assemblyPath, StringTable.Button37Command())
            {
                ToolTip = StringTable.Button37ToolTip(),
                LongDescription = StringTable.AlternateDescription(),
                LargeImage = LoadImage(StringTable.Button37LargeImage()),
                Image = LoadImage(StringTable.Button37Image())
            });

            RibbonPanel panel10 = e.CreateRibbonPanel(StringTable.TabName(), StringTable.Panel10Name());
            // AddItem returns a RibbonItem. The cast gives null if the item is not a PushButton,
            // and in that case no availability class is set.
            PushButton button38 = panel10.AddItem(new PushButtonData(StringTable.Button38Name(), StringTable.Button38Text() + Environment.NewLine + StringTable.Panel10Name(), assemblyPath, StringTable.Button38Command())
            {
                ToolTip = StringTable.Button38ToolTip(),
                LongDescription = StringTable.DefaultDescription(),
                LargeImage = LoadImage(StringTable.Button38LargeImage()),
                Image = LoadImage(StringTable.Button38Image())
            }) as PushButton;
            if (button38 != null)
            {
                // AvailabilityClassName names a class in the assembly that Revit asks whether the
                // command may run in the current context. This lets Revit disable this button on
                // its own, apart from the locking done here.
                button38.AvailabilityClassName = StringTable.Button38Availability();
            }
            PushButton button39 = panel10.AddItem(new PushButtonData(StringTable.Button39Name(), StringTable.Button39Text() + Environment.NewLine + StringTable.Button39Text2(), assemblyPath, StringTable.Button39Command())
            {
                ToolTip = StringTable.Button39ToolTip(),
                LongDescription = StringTable.DefaultDescription(),
                LargeImage = LoadImage(StringTable.Button39LargeImage()),
                Image = LoadImage(StringTable.Button39Image())
            }) as PushButton;
            if (button39 != null)
            {
                button39.AvailabilityClassName = StringTable.Button39Availability();
            }
            panel10.AddItem(new PushButtonData(StringTable.Button40Name(), StringTable.Button40Text() + Environment.NewLine + StringTable.Button40Text2(), assemblyPath, StringTable.Button40Command())
            {
                ToolTip = StringTable.Button40ToolTip(),
                LongDescription = StringTable.DefaultDescription(),
                LargeImage = LoadImage(StringTable.Button40LargeImage()),
                Image = LoadImage(StringTable.Button40Image())
            });

            RibbonPanel panel11 = e.CreateRibbonPanel(StringTable.TabName(), StringTable.Panel11Name());
            // The status button is kept in a static field so the update and reset methods can
            // rewrite it long after startup.
            _statusButton = panel11.AddItem(new PushButtonData(StringTable.StatusButtonName(), StringTable.StatusButtonText() + Environment.NewLine + StringTable.StatusButtonText2(), assemblyPath, StringTable.StatusButtonCommand())
            {
                ToolTip = StringTable.StatusButtonToolTip(),
                LargeImage = LoadImage(StringTable.StatusButtonLargeImage()),
                Image = LoadImage(StringTable.StatusButtonImage()),
            }) as PushButton;
            if (_statusButton != null)
            {
                // Captured before any update message can change ItemText, so ResetStatusText
                // restores the caption as built.
                _baseButtonText = _statusButton.ItemText;
            }

            // The list must exist before ApplyRibbonFilters runs, because the filter pass returns
            // at once while it is null.
            _panels = new List<RibbonPanel> { panel2, panel3, panel4, panel5, panel6, panel7, panel8, panel9, panel10, panel11 };

            // Entries load first because the filter pass returns early when HasEntries is false
            // and looks up a mode for each panel and item name.
            FilterListStore.LoadFileEntries();
            ApplyRibbonFilters();
            InstallPanelActivationHandler();
            // The update-check and device-change installers each store
            // Dispatcher.CurrentDispatcher. Both run here on the startup thread, so they store the
            // same dispatcher.
            InstallUpdateCheck();
            InstallDeviceChangeHandler();

            return Result.Succeeded;
        }

        /// <summary>
        /// For each listed panel, a Hidden mode hides the panel and skips its items. Otherwise each
        /// item is hidden if its own mode is Hidden, left alone if it has no mode and the panel is
        /// not Shown, and greyed and registered in every other case. Examples: panel Shown with an
        /// item lacking a mode gives locked; panel lacking a mode with item Shown gives locked;
        /// both lacking a mode gives untouched.
        /// </summary>
        private static void ApplyRibbonFilters()
        {
            // The whole pass sits in one try. An exception stops it part-way; items already
            // handled keep their changes, and the exception does not reach the caller.
            try
            {
                // With no list or no entries there is nothing to match, so the ribbon keeps its
                // current state.
                if (_panels == null || !FilterListStore.HasEntries()) return;

                foreach (RibbonPanel panel in _panels)
                {
                    if (panel == null) continue;

                    // Panels are matched by Name. A null mode compares unequal to both Hidden and
                    // Shown, so an unlisted panel falls through to the item loop.
                    ViewMode? mode = FilterListStore.GetListMode(panel.Name);
                    if (mode == ViewMode.Hidden)
                    {
                        panel.Visible = false;
                        continue;
                    }

                    // Shown on the panel makes every item in it count as listed, even items with
                    // no entry of their own.
                    bool wholePanel = mode == ViewMode.Shown;

                    foreach (RibbonItem item in panel.GetItems())
                    {
                        if (item == null) continue;
                        ViewMode? itemMode = FilterListStore.GetListMode(item.Name);
                        if (!itemMode.HasValue && !wholePanel) continue;

                        // An item's own Hidden mode wins, even inside a panel marked Shown.
                        if (itemMode == ViewMode.Hidden)
                        {
                            item.Visible = false;
                            continue;
                        }

                        // LockItem leaves the item enabled, so a click still reaches its command.
                        // The item name is passed to SubscriptionGuard.Register after greying.
                        LockItem(item, StringTable.LockedToolTip());
                        SubscriptionGuard.Register(item.Name);
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Registers one class handler for the Loaded event of every Window in the process and
        /// reports each loaded window's type to UsageTelemetry.
        /// </summary>
        private void InstallPanelActivationHandler()
        {
            try
            {
                if (_loadedHandlerInstalled) return;
                // The flag is set before registering, so if registration throws it is not retried
                // on a later call.
                _loadedHandlerInstalled = true;

                EventManager.RegisterClassHandler(
                    typeof(Window),
                    FrameworkElement.LoadedEvent,
                    new RoutedEventHandler((sender, args) =>
                    {
                        try
                        {
                            // The window's runtime type is passed, or null if sender is null.
                            // Telemetry errors are swallowed inside the handler so a failing
                            // record cannot break window loading.
                            UsageTelemetry.RecordUsage(sender?.GetType());
                        }
                        catch { }
                    }));
            }
            catch { }
        }

        private void InstallDeviceChangeHandler()
        {
            try
            {
                // Captured on the calling thread so that callbacks can hand their work back to it.
                _dispatcher = System.Windows.Threading.Dispatcher.CurrentDispatcher;
                // The callback receives a ChangeKind. It touches no ribbon items directly; it only
                // queues work on the stored dispatcher.
                DeviceIdentity.SubscribeChanges(kind =>
                {
                    try
                    {
                        // BeginInvoke queues the lambda and returns at once, so ribbon changes run
                        // on the dispatcher thread whatever thread raised the change. The null
                        // check skips the change if no dispatcher was stored.
                        _dispatcher?.BeginInvoke((Action)(() =>
                        {
                            // Revoked greys every item in _panels. Any other change kind re-runs
                            // the filter pass.
                            if (kind == ChangeKind.Revoked)
                            {
                                LockAllItems();
                                return;
                            }

                            ApplyRibbonFilters();
                        }));
                    }
                    catch { }
                });
            }
            catch { }
        }

        /// <summary>
        /// Greys a ribbon item in place: it snapshots a button's originals once, sets the given
        /// tooltip, keeps the item enabled, and replaces both icons with greyed copies. Any
        /// exception is swallowed, leaving the item as far as it got.
        /// </summary>
        private static void LockItem(RibbonItem item, string toolTip)
        {
            try
            {
                RibbonButton button = item as RibbonButton;
                // Only the first lock of a button records a snapshot. A second lock would
                // otherwise store the already greyed icon as the original, and restores would then
                // keep the button grey.
                if (button != null && !ButtonSnapshots.ContainsKey(button))
                {
                    ButtonSnapshots[button] = new ButtonSnapshot
                    {
                        LargeImage = button.LargeImage,
                        SmallImage = button.Image,
                        ToolTipText = button.ToolTip
                    };
                }

                // Enabled is forced to true; only the appearance and tooltip signal the locked
                // state.
                item.Enabled = true;
                item.ToolTip = toolTip;
                // Non-button items get the new tooltip but have no images here to grey.
                if (button == null) return;

                // Each icon is greyed from its current value. Calling LockItem again without a
                // restore first greys the already greyed image again.
                if (button.LargeImage != null)
                {
                    button.LargeImage = GreyedIcon(button.LargeImage);
                }
                if (button.Image != null)
                {
                    button.Image = GreyedIcon(button.Image);
                }
            }
            catch { }
        }

        /// <summary>
        /// Writes every snapshot back onto its button and re-enables it. The entries stay in the
        /// dictionary, so a later LockItem finds them and does not replace them.
        /// </summary>
        private static void RestoreButtons()
        {
            foreach (KeyValuePair<RibbonButton, ButtonSnapshot> entry in ButtonSnapshots)
            {
                // The try is inside the loop, so one button that throws does not stop the others
                // from being restored.
                try
                {
                    entry.Key.LargeImage = entry.Value.LargeImage;
                    entry.Key.Image = entry.Value.SmallImage;
                    entry.Key.ToolTip = entry.Value.ToolTipText;
                    entry.Key.Enabled = true;
                }
                catch { }
            }
        }

        /// <summary>
        /// Public entry point for rebuilding the ribbon state. Guard state is reset, every
        /// snapshotted button gets its original icons and tooltip back, and the filter pass then
        /// runs on ungreyed icons.
        /// </summary>
        public static void RefreshRibbonState()
        {
            try
            {
                SubscriptionGuard.Reset();
                // Restoring before filtering is what keeps greying from stacking. Items no longer
                // matched by the filters also end up back in their original look.
                RestoreButtons();
                ApplyRibbonFilters();
            }
            catch { }
        }

        /// <summary>
        /// Returns a faded greyscale copy of a bitmap icon. Sources that are not a BitmapSource are
        /// returned unchanged.
        /// </summary>
        private static ImageSource GreyedIcon(ImageSource source)
        {
            var bi = source as BitmapSource;
            if (bi == null) return source;

            // Converting to Bgra32 gives four bytes per pixel in blue, green, red, alpha order,
            // whatever the source format. That is why the stride is width times four.
            var converted = new FormatConvertedBitmap(bi, PixelFormats.Bgra32, null, 0);
            int width = converted.PixelWidth;
            int height = converted.PixelHeight;
            int stride = width * 4;
            byte[] pixels = new byte[height * stride];
            converted.CopyPixels(pixels, stride, 0);

            // Steps one pixel at a time. The i + 3 bound keeps the last read inside the buffer.
            for (int i = 0; i + 3 < pixels.Length; i += 4)
            {
                byte blue = pixels[i];
                byte green = pixels[i + 1];
                byte red = pixels[i + 2];
                byte alpha = pixels[i + 3];

                // Luminance, halved and lifted so the greyed icon stays legible.
                byte grey = (byte)((red * 299 + green * 587 + blue * 114) / 1000 / 2 + 96);

                // The grey from the line above spans 96 to 223, so it always fits in a byte.
                // Example: red 200, green 100, blue 50 gives 124200 / 1000 = 124, then 124 / 2 =
                // 62, then 62 + 96 = 158.
                pixels[i] = grey;
                pixels[i + 1] = grey;
                pixels[i + 2] = grey;
                // Alpha is scaled to 55 percent with integer division: 255 becomes 140, and 0
                // stays 0, so transparent areas stay transparent.
                pixels[i + 3] = (byte)(alpha * 55 / 100);
            }

            // The new bitmap keeps the source DPI, so it shows at the same size as the original.
            var result = BitmapSource.Create(width, height, converted.DpiX, converted.DpiY, PixelFormats.Bgra32, null, pixels, stride);
            // Freezing makes the bitmap immutable and usable from threads other than the one that
            // created it.
            result.Freeze();
            return result;
        }

        /// <summary>
        /// Greys every item in _panels with a lock message and sets the status button's tooltip to
        /// that message without the suffix. It runs when the device change kind is Revoked.
        /// </summary>
        private static void LockAllItems()
        {
            try
            {
                // The message depends on whether DeviceIdentity reports the device as registered.
                string lockedMessage = DeviceIdentity.IsRegistered() ? StringTable.RegisteredLockMessage() : StringTable.UnregisteredLockMessage();
                // SubscriptionGuard.EnableBypass is called before any item is greyed.
                SubscriptionGuard.EnableBypass();
                if (_panels != null)
                {
                    foreach (RibbonPanel panel in _panels)
                    {
                        if (panel == null) continue;
                        foreach (RibbonItem item in panel.GetItems())
                        {
                            // The status button lives in the last panel and is skipped here, so it
                            // keeps its icons and gets only the plain message below.
                            if (item == null || item == _statusButton) continue;
                            LockItem(item, lockedMessage + StringTable.LockMessageSuffix());
                        }
                    }
                }

                if (_statusButton != null)
                {
                    _statusButton.Enabled = true;
                    _statusButton.ToolTip = lockedMessage;
                }
            }
            catch { }
        }

        /// <summary>
        /// Starts the update check and routes its result to ShowUpdateStatus on the stored
        /// dispatcher. Both startup failures and callback failures are swallowed.
        /// </summary>
        private void InstallUpdateCheck()
        {
            try
            {
                _dispatcher = System.Windows.Threading.Dispatcher.CurrentDispatcher;
                UpdateManager.StartBackgroundCheck(info =>
                {
                    try
                    {
                        // The info object is captured in the queued lambda and shown later on the
                        // dispatcher thread.
                        _dispatcher?.BeginInvoke((Action)(() => ShowUpdateStatus(info)));
                    }
                    catch { }
                });
            }
            catch { }
        }

        /// <summary>
        /// Rewrites the status button from an update result. A null result or a missing button
        /// leaves it unchanged.
        /// </summary>
        private static void ShowUpdateStatus(UpdateInfo e)
        {
            try
            {
                if (_statusButton == null || e == null) return;
                // If UpdateManager reports this version as armed, the button shows the ready text
                // instead. Otherwise it shows the update-available text, with the version between
                // the tooltip prefix and suffix.
                if (UpdateManager.IsArmed(e.Version))
                {
                    SetStatusText(e.Version);
                    return;
                }

                _statusButton.ItemText = StringTable.UpdateAvailableText() + Environment.NewLine + StringTable.UpdateAvailableText2();
                _statusButton.ToolTip = StringTable.UpdateToolTipPrefix() + e.Version + StringTable.UpdateAvailableToolTipSuffix();
                _statusButton.LongDescription = StringTable.UpdateAvailableDescription();
            }
            catch { }
        }

        /// <summary>
        /// Public setter for the ready state. The message is placed between the shared tooltip
        /// prefix and the ready suffix; ShowUpdateStatus passes the version here.
        /// </summary>
        public static void SetStatusText(string message)
        {
            try
            {
                if (_statusButton == null) return;

                _statusButton.ItemText = StringTable.UpdateReadyText() + Environment.NewLine + StringTable.UpdateReadyText2();
                _statusButton.ToolTip = StringTable.UpdateToolTipPrefix() + message + StringTable.UpdateReadyToolTipSuffix();
                _statusButton.LongDescription = StringTable.UpdateReadyDescription();
            }
            catch { }
        }

        public static void ResetStatusText()
        {
            try
            {
                if (_statusButton == null) return;
                // The caption is restored only when one was captured at startup. The tooltip and
                // description are always reset from the string table.
                if (!string.IsNullOrEmpty(_baseButtonText)) _statusButton.ItemText = _baseButtonText;
                _statusButton.ToolTip = StringTable.StatusButtonToolTip();
                _statusButton.LongDescription = StringTable.StatusButtonDescription();
            }
            catch { }
        }

        /// <summary>
        /// Shutdown hands off to UpdateManager.LaunchInstaller. Any failure is swallowed so Revit
        /// still gets Succeeded.
        /// </summary>
        public Result OnShutdown(UIControlledApplication e)
        {
            try { UpdateManager.LaunchInstaller(); } catch { }
            return Result.Succeeded;
        }

        /// <summary>
        /// Resolves fileName against the assembly's folder. It returns null when the file is
        /// missing or when building the path or image throws, so a button can end up without that
        /// image.
        /// </summary>
        private BitmapImage LoadImage(string fileName)
        {
            try
            {
                string path = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), fileName);
                return File.Exists(path) ? new BitmapImage(new Uri(path)) : null;
            }
            catch { return null; }
        }
    }
}
