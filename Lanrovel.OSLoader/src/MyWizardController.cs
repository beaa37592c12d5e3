/*
 * Drives a multi-page wizard over a fixed list of entries, moving between pages when the bound
 * IWizard asks for Back, Next or a return to the start. The constructor filters and records the
 * entries. Initialize must then be called once to bind the wizard and show the first page. Every
 * other method reads _wizard.NavigationIndex and uses it to index _entries. Page changes go
 * through SwitchControl, which lets a developer-control page refuse to appear, runs the hide/show
 * hooks and copies firmware, connection and download settings from the old page to the new one.
 * Leaving the preparation page first pings the chosen IP target, and pages can enable or disable
 * themselves through an event the controller handles.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Net;
using System.Net.NetworkInformation;
using Lanrovel.Engineering;
using Lanrovel.Engineering.Firmware.Contracts.Model;
using Lanrovel.Gui.Wizard;
using Lanrovel.OSLoader.Contracts;
using Lanrovel.OSLoader.Properties;

namespace Lanrovel.OSLoader
{
    internal class MyWizardController : IWizardController, IMyWizardControllerEx
    {
        /// <summary>
        /// Compared with IMyWizardEntry.Identifier; PreparationCommunication reports its type name,
        /// so it matches this value.
        /// </summary>
        private const string PageName_PreparationCommunication = "PreparationCommunication";
        /// <summary>
        /// When the page being left has MultiDownload set, Back and Next step over the page with
        /// this identifier instead of switching to it.
        /// </summary>
        private const string PageName_ConnectDevice = "ConnectDevice";

        public IWizard Wizard => _wizard;
        /// <summary>
        /// Kept parallel to _entries: the same index names a page here and selects its entry there,
        /// which is what lets NavigationIndex address both lists.
        /// </summary>
        private readonly List<string> _navigation = new List<string>();
        private readonly List<IDefaultWizardEntry> _entries = new List<IDefaultWizardEntry>();
        private IWizard _wizard;

        /// <summary>
        /// Entries that implement IDeveloperControl and report themselves unsuitable without
        /// firmware (Suitable(null) returns false) are dropped here, so they get neither a
        /// navigation slot nor an index.
        /// </summary>
        public MyWizardController(IEnumerable<IDefaultWizardEntry> wizardEntries)
        {
            _navigation.Clear();
            _entries.Clear();

            foreach (var entry in wizardEntries)
            {
                if (entry is IDeveloperControl developerControl)
                {
                    if (!developerControl.Suitable(null))
                    {
                        continue;
                    }
                }

                if (entry is IMyWizardEntry myNewWizardEntry)
                {
                    // Subscribes to enable/disable requests so the wizard can show the change.
                    myNewWizardEntry.PageEnabledStateChanged += MyEntry_PageEnabledStateChanged;
                }

                _navigation.Add(entry.NavigationText);
                _entries.Add(entry);
            }
        }

        /// <summary>
        /// Finds the first entry whose Identifier matches and counts its position, so the wizard is
        /// told the same index the page has in the navigation list; later entries with the same
        /// identifier are ignored.
        /// </summary>
        private void MyEntry_PageEnabledStateChanged(bool enabled, string identifier)
        {
            var index = 0;
            foreach (IMyWizardEntry entry in _entries)
            {
                if (entry.Identifier == identifier)
                {
                    entry.Enabled = enabled;
                    Wizard?.SwitchActiveState(enabled, index);
                    break;
                }

                index++;
            }
        }

        /// <summary>
        /// Same filtering and event subscription as the enumerable overload, for entries passed as
        /// arguments.
        /// </summary>
        public MyWizardController(params IDefaultWizardEntry[] wizardEntries)
        {
            _navigation.Clear();
            _entries.Clear();

            foreach (var entry in wizardEntries)
            {
                if (entry is IDeveloperControl developerControl)
                {
                    if (!developerControl.Suitable(null))
                    {
                        continue;
                    }
                }

                if (entry is IMyWizardEntry myNewWizardEntry)
                {
                    myNewWizardEntry.PageEnabledStateChanged += MyEntry_PageEnabledStateChanged;
                }

                _navigation.Add(entry.NavigationText);
                _entries.Add(entry);
            }
        }

        /// <summary>
        /// Assumes at least one entry survived the constructor's filtering, since the first entry
        /// is read unconditionally; the wizard starts at index 0 with Cancel and Finish enabled.
        /// </summary>
        public void Initialize(IWizard wizard)
        {
            _wizard = wizard;
            _wizard.Initialize(this);
            _wizard.CancelEnabled = true;
            _wizard.FinishEnabled = true;
            _wizard.SetNavigation(_navigation, 0);
            // The first control is set directly, without the BeforeShow/AfterShow hooks that
            // SwitchControl runs for later pages.
            _wizard.SetControl(_entries[0].WizardControl);
            if (_entries[0] is IMyWizardEntry myWizardEntry)
            {
                // With no previous page, CheckControl passes null firmware; if the first page
                // refuses, Next moves on to the first later page that accepts, and this method
                // stops.
                if (!CheckControl(null, myWizardEntry))
                {
                    Next();
                    return;
                }

                // Clears the opening page's Next flag before the button state is computed, so Next
                // starts disabled there.
                myWizardEntry.ShowNextButton = false;
                UpdateNavigationButtons(myWizardEntry);
            }
        }

        /// <summary>
        /// Does nothing on the first page or when the current entry is not an IMyWizardEntry.
        /// </summary>
        public void Back()
        {
            if (_wizard.NavigationIndex == 0)
            {
                return;
            }

            var oldEntry = _entries[_wizard.NavigationIndex];
            if (!(oldEntry is IMyWizardEntry myOldWizardEntry))
            {
                return;
            }

            var back = false;
            IDefaultWizardEntry newWizardEntry;
            do
            {
                // Steps back one page at a time until a page accepts the switch or index 0 is
                // reached. Example: at index 2 with MultiDownload set and a ConnectDevice page at
                // index 1, index 1 is skipped and the switch lands on index 0.
                _wizard.NavigationIndex -= 1;
                newWizardEntry = _entries[_wizard.NavigationIndex];
                if (newWizardEntry is IMyWizardEntry myNewWizardEntry)
                {
                    if (myNewWizardEntry.Identifier != PageName_ConnectDevice || !myOldWizardEntry.MultiDownload)
                    {
                        back = SwitchControl(oldEntry, newWizardEntry, false);
                    }
                }
            } while (!back && _wizard.NavigationIndex > 0);

            // If no page accepted, the button state is left as it was; the log line below is
            // written either way.
            if (back)
            {
                UpdateNavigationButtons(newWizardEntry as IMyWizardEntry);
            }

            FirmwareLoaderStartUp.LogFile.WriteLogLineInternalInfo(0, string.Format(CultureSettings.RegionalSettings, Resources.Logging_SwitchBack, newWizardEntry.NavigationText), 0, "");
        }

        /// <summary>
        /// Does nothing on the last page or when the current entry is not an IMyWizardEntry.
        /// </summary>
        public void Next()
        {
            if (_wizard.NavigationIndex >= _entries.Count - 1)
            {
                return;
            }

            var oldEntry = _entries[_wizard.NavigationIndex];
            if (!(oldEntry is IMyWizardEntry myOldWizardEntry))
            {
                return;
            }

            if (myOldWizardEntry.Identifier == PageName_PreparationCommunication)
            {
                // Runs the page's hide hook before ConnectionIds is read; when the switch then
                // succeeds, SwitchControl calls BeforeHide a second time.
                oldEntry.BeforeHide();

                if (!myOldWizardEntry.MultiDownload)
                {
                    // Only a single-target download is checked, and only its first connection id;
                    // it must be an IP entry holding a parseable address, otherwise the ping is
                    // skipped and navigation proceeds.
                    var connectionId = myOldWizardEntry.ConnectionIds[0];
                    if (connectionId.IsIp && !string.IsNullOrEmpty(connectionId.Id) && IPAddress.TryParse(connectionId.Id, out _))
                    {
                        try
                        {
                            using (var pinger = new Ping())
                            {
                                // Waits up to 3000 ms for an echo reply; a non-success status, a
                                // PingException or an ArgumentException keeps the wizard on this
                                // page with Next disabled and a warning shown.
                                var reply = pinger.Send(connectionId.Id, 3000);
                                if (reply == null || reply.Status != IPStatus.Success)
                                {
                                    ShowWarningAndDisableNext(connectionId.Id, oldEntry);
                                    return;
                                }
                            }
                        }
                        catch (PingException)
                        {
                            ShowWarningAndDisableNext(connectionId.Id, oldEntry);
                            return;
                        }
                        catch (ArgumentException)
                        {
                            ShowWarningAndDisableNext(connectionId.Id, oldEntry);
                            return;
                        }
                    }
                }
            }

            var next = false;
            IDefaultWizardEntry newWizardEntry;
            do
            {
                // Mirrors the Back loop in the forward direction, stopping at the last index when
                // no page accepts.
                _wizard.NavigationIndex += 1;
                newWizardEntry = _entries[_wizard.NavigationIndex];
                if (newWizardEntry is IMyWizardEntry myNewWizardEntry)
                {
                    if (myNewWizardEntry.Identifier != PageName_ConnectDevice || !myOldWizardEntry.MultiDownload)
                    {
                        next = SwitchControl(oldEntry, newWizardEntry, true);
                    }
                }
            } while (!next && _wizard.NavigationIndex < _entries.Count - 1);

            if (next)
            {
                UpdateNavigationButtons(newWizardEntry as IMyWizardEntry);
            }

            FirmwareLoaderStartUp.LogFile.WriteLogLineInternalInfo(0, string.Format(CultureSettings.RegionalSettings, Resources.Logging_SwitchNext, newWizardEntry.NavigationText), 0, "");
        }

        /// <summary>
        /// Only a PreparationCommunication entry can display the warning; for any other entry only
        /// the Next button is disabled.
        /// </summary>
        private void ShowWarningAndDisableNext(string connectionId, IDefaultWizardEntry oldEntry)
        {
            _wizard.NextEnabled = false;
            (oldEntry as PreparationCommunication)?.ShowWarning(string.Format(CultureSettings.RegionalSettings, Resources.PreparationControl_ParticipantNotFound, connectionId));
        }

        public void Cancel()
        {
            _entries[_wizard.NavigationIndex].Cancel();
        }

        public void Finish()
        {
            _entries[_wizard.NavigationIndex].Finish();
        }

        /// <summary>
        /// Jumps straight to index 0 without the per-page skipping that Back does. The index
        /// changes before SwitchControl runs, so a refusal by the first page leaves the current
        /// control displayed.
        /// </summary>
        public void GotoStart()
        {
            if (_wizard.NavigationIndex == 0)
            {
                return;
            }

            var oldEntry = _entries[_wizard.NavigationIndex];
            _wizard.NavigationIndex = 0;
            var wizardEntry = _entries[_wizard.NavigationIndex];

            if (SwitchControl(oldEntry, wizardEntry, false))
            {
                UpdateNavigationButtons(wizardEntry as IMyWizardEntry);
            }

            FirmwareLoaderStartUp.LogFile.WriteLogLineInternalInfo(0, string.Format(CultureSettings.RegionalSettings, Resources.Logging_SwitchStart, wizardEntry.NavigationText), 0, "");
        }

        /// <summary>
        /// Does nothing before Initialize has bound a wizard; afterwards it recomputes the buttons
        /// for the current page.
        /// </summary>
        public void RefreshNavigationButtons()
        {
            if (_wizard != null)
            {
                var entry = _entries[_wizard.NavigationIndex];
                UpdateNavigationButtons(entry as IMyWizardEntry);
            }
        }

        /// <summary>
        /// Passes the firmware to every developer-control entry, including pages not currently
        /// shown.
        /// </summary>
        public void UpdateDevelopControls(IFirmware firmware)
        {
            foreach (var entry in _entries)
            {
                if (entry is IDeveloperControl developerControl)
                {
                    developerControl.Enable(firmware);
                }
            }
        }

        /// <summary>
        /// Button states are first derived from the position alone, then narrowed by the page's own
        /// flags, which can only turn a button off. Example: on the last of four pages (index 3),
        /// Back is on, Next and Cancel are off, and Finish and Start are visible, unless the page
        /// clears ShowBackButton, ShowNextButton or ShowBackToStartButton.
        /// </summary>
        private void UpdateNavigationButtons(IMyWizardEntry myWizardEntry)
        {
            _wizard.BackEnabled = _wizard.NavigationIndex > 0;
            _wizard.NextEnabled = _wizard.NavigationIndex < _entries.Count - 1;
            _wizard.FinishVisible = _wizard.NavigationIndex == _entries.Count - 1;
            _wizard.CancelEnabled = _wizard.NavigationIndex < _entries.Count - 1;
            _wizard.StartVisible = _wizard.NavigationIndex == _entries.Count - 1;
            _wizard.StartEnabled = _wizard.NavigationIndex == _entries.Count - 1;

            if (myWizardEntry != null)
            {
                _wizard.BackEnabled &= myWizardEntry.ShowBackButton;
                _wizard.NextEnabled &= myWizardEntry.ShowNextButton;
                // Finish visibility also follows the page's ShowNextButton flag.
                _wizard.FinishVisible &= myWizardEntry.ShowNextButton;
                _wizard.StartEnabled &= myWizardEntry.ShowBackToStartButton;
            }
        }

        [SuppressMessage("ReSharper", "AssignmentInConditionalExpression")]
        private static void HandOverData(IMyWizardEntry myOldWizardEntry, IMyWizardEntry myNewWizardEntry)
        {
            // This copy is how settings chosen on one page reach the next; ConnectionIds is a List
            // and Firmware an interface, so both pages end up referring to the same objects.
            myNewWizardEntry.Firmware = myOldWizardEntry.Firmware;
            myNewWizardEntry.ConnectionIds = myOldWizardEntry.ConnectionIds;
            myNewWizardEntry.CommSetting1 = myOldWizardEntry.CommSetting1;
            myNewWizardEntry.CommSetting2 = myOldWizardEntry.CommSetting2;
            myNewWizardEntry.CommSetting3 = myOldWizardEntry.CommSetting3;
            myNewWizardEntry.CommSetting4 = myOldWizardEntry.CommSetting4;
            myNewWizardEntry.DownloadConnection = myOldWizardEntry.DownloadConnection;
            myNewWizardEntry.Credentials = myOldWizardEntry.Credentials;
            myNewWizardEntry.MultiDownload = myOldWizardEntry.MultiDownload;
            myNewWizardEntry.OverWriteVersion = myOldWizardEntry.OverWriteVersion;
            myNewWizardEntry.AutomaticMode = myOldWizardEntry.AutomaticMode;
        }

        /// <summary>
        /// Wechselt die Ansicht.
        /// </summary>
        private bool SwitchControl(IDefaultWizardEntry oldEntry, IDefaultWizardEntry newEntry, bool next)
        {
            // Returns false without touching either page when the new page refuses. Otherwise the
            // hooks run in a fixed order: old BeforeHide, new BeforeShow, data hand-over, control
            // swap, old AfterHide, new AfterShow.
            var myOldWizardEntry = oldEntry as IMyWizardEntry;
            var myNewWizardEntry = newEntry as IMyWizardEntry;
            if (!CheckControl(myOldWizardEntry, myNewWizardEntry))
            {
                return false;
            }

            if (myOldWizardEntry != null)
            {
                // Tells the page being left which direction the wizard is moving.
                myOldWizardEntry.Next = next;
            }

            oldEntry.BeforeHide();
            newEntry.BeforeShow();

            if (myOldWizardEntry != null && myNewWizardEntry != null)
            {
                // Handing over after the old page's BeforeHide picks up whatever that hook stored.
                // Doing it before AfterShow lets the new page use the data there, as
                // PreparationCommunication.AfterShow does with Firmware.
                HandOverData(myOldWizardEntry, myNewWizardEntry);
            }

            _wizard.SetControl(newEntry.WizardControl);

            oldEntry.AfterHide();
            newEntry.AfterShow();
            return true;
        }

        /// <summary>
        /// Only pages that implement IDeveloperControl can refuse; Suitable and Show both receive
        /// the previous page's firmware, or null when there is none, and Show is consulted only
        /// after Suitable passes.
        /// </summary>
        private static bool CheckControl(IMyWizardEntry oldEntry, IMyWizardEntry newEntry)
        {
            if (newEntry is IDeveloperControl newDeveloperControl)
            {
                if (!newDeveloperControl.Suitable(oldEntry?.Firmware))
                {
                    return false;
                }

                if (!newDeveloperControl.Show(oldEntry?.Firmware))
                {
                    return false;
                }
            }

            return true;
        }
    }
}
