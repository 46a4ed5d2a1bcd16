using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.IO;
using System.Threading.Tasks;
using LemonUI;
using LemonUI.Menus;
using LemonUI.Scaleform;
using GTA;
using GTA.UI;
using LemonUI.Elements;
using RageCoop.Client.Scripting;
using SoltaRex.Network;

namespace SoltaRex.UI
{
    internal static class Menus
    {
        // ######                       #     #                                                   
        // #     # #    #  ####  #       ##   ##  ####  #    # #    # # #    # ######  ####  #####
        // #     # #    # #    # #       # # # # #    # ##   # #    # # ##   # #      #    # #    #
        // #     # #    # #    # #       #  #  # #    # # #  # #    # # # #  # #####  #    # #    #
        // #     # #    # #    # #       #     # #    # #  # # # ## # # #  # # #      #    # #####
        // #     # #    # #    # #       #     # #    # #   ## ##  ## # #   ## #      #    # #   #
        // ######   ####   ####  ####### #     #  ####  #    # #    # # #    # ######  ####  #    #

        private static bool _autoPilot = false; // Autopilot status.

        /// <summary>
        /// Visibility of the mod menu and its submenus
        /// </summary>
        public static bool Visible
        {
            get
            {
                // Also reports true while a submenu is open with the main menu hidden, while the
                // setter only affects the main menu.
                return mainMenu.Visible || workoutSelectionSubmenu.Visible || userSettingsSubMenu.Visible || deviceSettingsSubMenu.Visible;
            }
            set
            {
                mainMenu.Visible = value;
            }
        }

        /// <summary>
        /// Autopilot mode
        /// </summary>
        public static bool AutoPilot
        {
            get
            {
                return _autoPilot;
            }
            set
            {
                // Setting Checked below raises CheckboxChanged, which routes back into this setter
                // with the same value; that call returns here, so the ticker is posted once.
                if (_autoPilot == value)
                    return;
                _autoPilot = value;

                // The null checks cover calls made before the static constructor has built the
                // items.
                if (autodriveMenuItem != null)
                {
                    autodriveMenuItem.Checked = AutoPilot;
                    if (AutoPilot == true)
                    {
                        Notification.PostTicker($"{Utils.Format(Properties.Strings.AutopilotActivation)}", true, true);
                    }
                    else
                    {
                        Notification.PostTicker($"{Utils.Format(Properties.Strings.AutopilotDeactivation)}", true, true);
                    }
                }

                if (avoidObstaclesMenuItem != null)
                {
                    // Obstacle avoidance cannot be changed while autopilot is running; its
                    // checkbox handler also requires the item to be enabled.
                    avoidObstaclesMenuItem.Enabled = !AutoPilot;
                }
            }
        }

        private static string _userWeightUnit;
        /// <summary>
        /// User weight in the corresponding unit
        /// </summary>
        public static string userWeightUnit
        {
            get
            {
                return _userWeightUnit;
            }
            set
            {
                float w;
                if (!float.TryParse(value, out w)) return;

                // Check if we have imperial/metric units and apply accordingly
                float kgUserWeight = Config.Imperial ? w / 2.20462f : w;

                // Skip value change if it is out of bounds
                if (kgUserWeight < Config.MIN_USER_WEIGHT || kgUserWeight > Config.MAX_USER_WEIGHT) return;

                Config.UserWeight = (float)Math.Round(kgUserWeight);

                // Make a copy of value in string format so it is saved
                _userWeightUnit = Math.Round(w).ToString();
                // This setter dereferences weightMenuItem, so it must not be assigned before
                // weightMenuItem is constructed.
                weightMenuItem.AltTitle = $"{_userWeightUnit} {(Config.Imperial ? "Lb" : "Kg")}";
            }
        }

        /// <summary>
        /// User FTP
        /// </summary>
        public static float UserFTP
        {
            set
            {
                ftpMenuItem.AltTitle = $"{value} W";
            }
        }

        /// <summary>
        /// Auto open menu on bicycle mount
        /// </summary>
        public static bool MenuAutoOpenStatus = true;

        /// <summary>
        /// Obstacle avoidance during autodrive
        /// </summary>
        public static bool AvoidObstacles = true;

        // #     # #######    #    ######  ####### ######  
        // #     #    #      # #   #     # #       #     # 
        // #     #    #     #   #  #     # #       #     # 
        // #     #    #    #     # #     # #####   ######  
        // #     #    #    ####### #     # #       #   #   
        // #     #    #    #     # #     # #       #    #  
        // #######    #    #     # ######  ####### #     # 

        /// <summary>
        /// ObjectPool for menus
        /// </summary>
        public static LemonUI.ObjectPool menuPool;

        #region Main Scaleform Menu

        /// <summary>
        /// Main menu with mod options
        /// </summary>
        private static NativeMenu mainMenu = null;
        private static NativeItem activateModMenuItem = null;

        // Autodrive options
        private static NativeCheckboxItem autodriveMenuItem = null;
        private static NativeCheckboxItem avoidObstaclesMenuItem = null;

        // Multiplayer option
        private static NativeItem joinMultiplayerRideMenuItem = null;

        // Courses
        private static NativeItem courseSelectionMenuItem = null;   //!< Select the course
        private static NativeItem deviceSelectionMenuItem = null;   //!< Selects devices to process
        private static NativeItem weightMenuItem = null;            //!< Weight item
        private static NativeItem ftpMenuItem = null;               //!< FTP item
        private static NativeListItem<string> pedListMenuItem = null;  //!< Selects peds to process
        private static NativeItem stravaMenuItem = null;
        private static NativeListItem<string> bikeListMenuItem = null;

        // Save Activity
        private static NativeItem saveActivityMenuItem = null;
        private static NativeListItem<DifficultyLevel> trainerDiffMenuItem = null;

        // About
        private static NativeItem aboutMenuItem = null;

        private static CourseSelectionView courseSelectionView = null;
        private static WorkoutSelectionView workoutSelectionView = null;

        private static ActivitySummaryView activitySummaryView = null;

        private static DeviceSelectionView deviceSelectionView = null;

        private static ConfirmationDialog discardFileConfirmationDialog = null;
        private static ConfirmationDialog abandonWorkoutConfirmationDialog = null;
        private static AboutInfoView aboutInfoView = null;

        private static WorkoutDefinitionView workoutDefinitionView = null;
        private static WorkoutHUD workoutHUD = null;

        #endregion

        #region Sub menus in mod menu

        private static NativeMenu userSettingsSubMenu = null;
        private static NativeMenu deviceSettingsSubMenu = null;
        private static NativeMenu workoutSelectionSubmenu = null;
        private static NativeItem workoutSelectionSubmenuItem = null;
        private static EnvironmentHUD environmentHUD = null;
        private static NativeListItem<VirtualGearBox.GearingType> virtualGearsMenuItem = null;
        private static NativeCheckboxItem trainerRoadFeelMenuItem = null;

        #endregion

        // #     # ####### ### #       ### ####### 
        // #     #    #     #  #        #     #    
        // #     #    #     #  #        #     #    
        // #     #    #     #  #        #     #    
        // #     #    #     #  #        #     #    
        // #     #    #     #  #        #     #    
        //  #####     #    ### ####### ###    #    

        #region Menu Settings and Initialization
        static Menus()
        {
            // Initialize saved menu flags
            MenuAutoOpenStatus = Config.MenuAutoOpen;

            #region Background Initialization
            menuPool = new LemonUI.ObjectPool();

            // We set all title and subtitle fields, so base Menu instances print what is needed
            // BannerText and BannerRect are two additional fields (see Menu customization in LemonUI documentation).
            mainMenu = new NativeMenu("", "");
            mainMenu.SafeZoneAware = false;
            mainMenu.MaxItems = 11;
            mainMenu.HeaderBehavior  = LemonUI.Menus.HeaderBehavior.ForceHidden;
            MenuHeader.Position      = new Point((int)mainMenu.Offset.X, (int)mainMenu.Offset.Y);
            MenuHeader.Size          = mainMenu.Banner.Size.ToSize();
            MenuHeader.bkColor       = Color.FromArgb(255, 23, 84, 151);

            menuPool.Add(mainMenu);
            #endregion

            #region Main menu items

            //   #       #######    ###    #####  ####### ######  
            //  # #      #     #     #    #     # #       #     # 
            // #   #     #     #     #    #       #       #     # 
            //#     #    #     #     #    #       #####   ######  
            //#######    #     #     #    #       #       #   #   
            //#     #    #     #     #    #     # #       #    #  
            //#     #    #######    ###    #####  ####### #     # 
            #region Leader menu items

            // Activate SoltaRex mod.
            activateModMenuItem = new NativeItem(Utils.Format(Properties.Strings.ActivateModMenuItem), Utils.Format(Properties.Strings.ActivateModMenuDescription));
            activateModMenuItem.LeftBadge = new ScaledTexture("commonmenu", "shop_new_star");
            mainMenu.Add(activateModMenuItem);

            // Activate all mod menu items when the data transceiver is not running yet
            activateModMenuItem.Activated += (sender, itemArgs) =>
            {
                // The item reflects the transceiver state when it was clicked. Other handlers
                // attached through SetActivateModHandler may switch that state, so the order in
                // which handlers are added matters.
                if (!DataTransceiver.IsDTOK)
                {
                    Notification.PostTicker(Utils.Format(Properties.Strings.ActivateModMessage), true, true);

                    activateModMenuItem.RightBadge = new ScaledTexture("commonmenu", "shop_tick_icon");

                    autodriveMenuItem.Enabled = true;
                    avoidObstaclesMenuItem.Enabled = true;

                    courseSelectionMenuItem.Enabled = true;
                    weightMenuItem.Enabled = true;
                    ftpMenuItem.Enabled = true;
                    stravaMenuItem.Enabled = true;
                    trainerDiffMenuItem.Enabled = true;
                    virtualGearsMenuItem.Enabled = true;
                    trainerRoadFeelMenuItem.Enabled = true;
                    bikeListMenuItem.Enabled = true;
                    pedListMenuItem.Enabled = true;
                    saveActivityMenuItem.Enabled = true;
                    // The workout submenu item is not turned on here; only EnableWorkoutMenu does
                    // that, but deactivation does turn it off.
                    deviceSelectionMenuItem.Enabled = true;
                }
                else
                {
                    Notification.PostTicker(Utils.Format(Properties.Strings.DeactivateModMessage), true, true);

                    // Deactivate all mod menu items
                    activateModMenuItem.RightBadge = null;

                    autodriveMenuItem.Enabled = false;
                    avoidObstaclesMenuItem.Enabled = false;

                    courseSelectionMenuItem.Enabled = false;
                    weightMenuItem.Enabled = false;
                    ftpMenuItem.Enabled = false;
                    stravaMenuItem.Enabled = false;
                    trainerDiffMenuItem.Enabled = false;
                    virtualGearsMenuItem.Enabled = false;
                    trainerRoadFeelMenuItem.Enabled = false;
                    bikeListMenuItem.Enabled = false;
                    pedListMenuItem.Enabled = false;
                    saveActivityMenuItem.Enabled = false;
                    workoutSelectionSubmenuItem.Enabled = false;
                    deviceSelectionMenuItem.Enabled = false;
                }
            };

            // Autodrive
            autodriveMenuItem = new NativeCheckboxItem(Utils.Format(Properties.Strings.AutodriveMenuItem), Utils.Format(Properties.Strings.AutodriveMenuDescription), AutoPilot);
            autodriveMenuItem.Enabled = false;
            mainMenu.Add(autodriveMenuItem);
            autodriveMenuItem.CheckboxChanged += (sender, args) =>
            {
                // The checkbox can still change while disabled, for example when the AutoPilot
                // setter sets Checked, so only user changes on an enabled item are copied back.
                if (autodriveMenuItem.Enabled)
                {
                    AutoPilot = autodriveMenuItem.Checked;
                }
            };

            // Obstacle avoidance during autodrive
            avoidObstaclesMenuItem = new NativeCheckboxItem(Utils.Format(Properties.Strings.AvoidObstaclesMenuItem), Utils.Format(Properties.Strings.AvoidObstaclesMenuDescription), AvoidObstacles);
            avoidObstaclesMenuItem.Enabled = false;
            mainMenu.Add(avoidObstaclesMenuItem);
            avoidObstaclesMenuItem.CheckboxChanged += (sender, args) =>
            {
                // Needs both items enabled, so toggling while autopilot is running (avoidance
                // disabled) or while the mod is off changes nothing.
                if (autodriveMenuItem.Enabled && avoidObstaclesMenuItem.Enabled)
                {
                    AvoidObstacles = avoidObstaclesMenuItem.Checked;
                    if (AvoidObstacles)
                    {
                        Notification.PostTicker(Utils.Format(Properties.Strings.ActivateAvoidObstacles), true, true);
                    }
                    else
                    {
                        Notification.PostTicker(Utils.Format(Properties.Strings.DeactivateAvoidObstacles), true, true);
                    }
                }
            };


            // Multiplayer Mode
            joinMultiplayerRideMenuItem = new NativeItem(Utils.Format(Properties.Strings.JoinMultiplayerMenuItem), Utils.Format(Properties.Strings.JoinMultiplayerMenuDescription));
            joinMultiplayerRideMenuItem.Enabled = false;
            mainMenu.Add(joinMultiplayerRideMenuItem);

            // Course Selection
            courseSelectionMenuItem = new NativeItem(Utils.Format(Properties.Strings.CourseSelectionMenuItem), Utils.Format(Properties.Strings.CourseSelectionMenuDescription));
            courseSelectionMenuItem.Enabled = false;
            mainMenu.Add(courseSelectionMenuItem);
            
            // When course selection is activated, close the menus and open the course selection view
            courseSelectionMenuItem.Activated += (sender, itemArgs) =>
            {
                if (courseSelectionMenuItem.Enabled)
                {
                    CloseMenus();
                    courseSelectionView.Open();
                }
            };

            // Workout Selection
            workoutSelectionSubmenu = new NativeMenu(Utils.Format(Properties.Strings.WorkoutSelectionMenuItem), Utils.Format(Properties.Strings.WorkoutSelectionSubMenuTitle), Utils.Format(Properties.Strings.WorkoutSelectionMenuDescription));
            workoutSelectionSubmenu.Alignment = Alignment.Left;
            workoutSelectionSubmenu.MaxItems = 15;

            NativeItem loadingWorkoutsItem = new NativeItem(Utils.Format(Properties.Strings.LoadingWorkouts));
            workoutSelectionSubmenu.Add(loadingWorkoutsItem);

            // The submenu starts with only a loading placeholder; SetWorkoutPlanList replaces it.
            workoutSelectionSubmenuItem = mainMenu.AddSubMenu(workoutSelectionSubmenu);
            workoutSelectionSubmenuItem.Enabled = false;
            menuPool.Add(workoutSelectionSubmenu);

            // Save activity
            saveActivityMenuItem = new NativeItem(Utils.Format(Properties.Strings.SaveActivityMenuItem), Utils.Format(Properties.Strings.SaveActivityMenuDescription));
            saveActivityMenuItem.Enabled = false;
            mainMenu.Add(saveActivityMenuItem);

            #endregion

            // User settings
            //  #####  #######   ###   #####   #####  ####### #######    #####  #######   #####  ####### ####### ### #     #  #####   #####  
            // #     # #        #   # #     # #     # #          #      #     # #        #     # #          #     #   ##    # #     # #     # 
            // #       #        #   # #       #       #          #      #       #        #       #          #     #   # #   # #       #       
            // #  #### #####    #   #  #####   #####  #####      #       #####  #####    #####  #####      #     #   #  #  # #  ####  #####  
            // #     # #        #   #       #       # #          #            # #             # #          #     #   #   # # #     #       # 
            // #     # #        #   # #     # #     # #          #      #     # #       #     # #          #     #   #    ## #     # #     # 
            //  #####  #######   ###   #####   #####  #######    #       #####  #######  #####  #######    #    ### #     #  #####   #####  
            #region User Settings Menu
            // Create sub menu for user settings
            userSettingsSubMenu = new NativeMenu(Utils.Format(Properties.Strings.UserSettingsMenuItem), Utils.Format(Properties.Strings.UserSettingsMenuItem), Utils.Format(Properties.Strings.UserSettingsMenuDescription));
            userSettingsSubMenu.Alignment = Alignment.Left;

            // User Weight
            weightMenuItem = new NativeItem(Utils.Format(Properties.Strings.UserWeightMenuItem), Utils.Format(Properties.Strings.UserWeightMenuDescription));
            weightMenuItem.Enabled = false;
            // Format of the weight based on the units and imperial/metric system
            userWeightUnit = Config.Imperial ? $"{Math.Round(Config.UserWeight * 2.20462f)}" : $"{Config.UserWeight}";
            userSettingsSubMenu.Add(weightMenuItem);

            weightMenuItem.Activated += (sender, itemArgs) =>
            {
                // Format of the weight based on the units and imperial/metric system
                userWeightUnit = Config.Imperial ? $"{Math.Round(Config.UserWeight * 2.20462f)}" : $"{Config.UserWeight}";

                // Take input from user in their preferred format
                userWeightUnit = Game.GetUserInput(WindowTitle.EnterMessage20, userWeightUnit, 3);
            };

            // User Ftp
            ftpMenuItem = new NativeItem(Utils.Format(Properties.Strings.UserFTPMenuItem), Utils.Format(Properties.Strings.UserFTPMenuDescription));
            ftpMenuItem.AltTitle = $"{Config.UserFTP} W";
            ftpMenuItem.Enabled = false;
            userSettingsSubMenu.Add(ftpMenuItem);

            ftpMenuItem.Activated += (sender, itemArgs) =>
            {
                // Take input from user in their preferred format
                string input = Game.GetUserInput(WindowTitle.EnterMessage20, Config.UserFTP.ToString(), 3);

                float ftp;
                if (!float.TryParse(input, out ftp)) return;

                // Values outside 50–500 W are ignored silently, with no message to the user.
                if (ftp < Config.MIN_USER_FTP || ftp > Config.MAX_USER_FTP) return;

                Config.UserFTP = ftp;
                ftpMenuItem.AltTitle = $"{ftp} W";
            };

            // Choose avatar
            List<string> pedModels = new List<string>(Config.AvailablePeds.Keys);
            int pedIndex = pedModels.IndexOf(Config.SelectedPedName);
            // If the saved name is no longer available, the first entry is shown. Config still
            // holds the old name until the user picks another one.
            if (pedIndex < 0)
                pedIndex = 0;

            pedListMenuItem = new NativeListItem<string>(Utils.Format(Properties.Strings.CharacterSelectMenuItem), Utils.Format(Properties.Strings.CharacterSelectMenuDescription), pedModels.ToArray());
            pedListMenuItem.SelectedIndex = pedIndex;
            pedListMenuItem.Enabled = false;
            userSettingsSubMenu.Add(pedListMenuItem);

            List<string> bikeModels = new List<string>(Config.AvailableBicycles.Keys);
            int bikeIndex = bikeModels.IndexOf(Config.SelectedBikeName);
            if (bikeIndex < 0)
                bikeIndex = 0;

            bikeListMenuItem = new NativeListItem<string>(Utils.Format(Properties.Strings.BikeSelectMenuItem), Utils.Format(Properties.Strings.BikeSelectMenuDescription), bikeModels.ToArray());
            bikeListMenuItem.SelectedIndex = bikeIndex;
            bikeListMenuItem.Enabled = false;
            userSettingsSubMenu.Add(bikeListMenuItem);

            // Strava
            stravaMenuItem = new NativeItem(Utils.Format(Properties.Strings.StravaMenuItem), Utils.Format(Properties.Strings.StravaMenuDescription));
            stravaMenuItem.Enabled = false;
            userSettingsSubMenu.Add(stravaMenuItem);

            stravaMenuItem.Activated += (sender, itemArgs) =>
            {
                StravaAPI.Authenticate();
                userSettingsSubMenu.Visible = false;
                _ = Task.Run(async () =>
                {
                    // Waits a fixed 20 seconds after opening authentication before checking the
                    // connection; the delay runs off the game thread.
                    await Task.Delay(20000);
                    await StravaAPI.CheckConnection();
                });
            };

            mainMenu.AddSubMenu(userSettingsSubMenu);

            // Put the sub menu in the menu pool
            menuPool.Add(userSettingsSubMenu);
            #endregion

            // Device settings
            //  #####  ####### #     # ### #######  #####    #####  #######   #####  ####### ####### ### #     #  #####   #####  
            // #     # #       #     #  #  #       #     #  #     # #        #     # #          #     #   ##    # #     # #     # 
            // #       #       #     #  #  #       #        #       #        #       #          #     #   # #   # #       #       
            // #  #### #####   #     #  #  #####    #####   #####  #####    #####  #####      #     #   #  #  # #  ####  #####  
            // #     # #        #   #   #  #             #       # #             # #          #     #   #   # # #     #       # 
            // #     # #         # #    #  #       #     # #     # #       #     # #          #     #   #    ## #     # #     # 
            //  #####  #######    #    ### #######  #####   #####  #######  #####  #######    #    ### #     #  #####   #####  
            #region Device Settings Menu
            // Create sub menu for device settings
            deviceSettingsSubMenu = new NativeMenu(Utils.Format(Properties.Strings.DeviceSettingsMenuItem), Utils.Format(Properties.Strings.DeviceSettingsMenuItem), Utils.Format(Properties.Strings.DeviceSettingsMenuDescription));
            deviceSettingsSubMenu.Alignment = Alignment.Left;
            
            // Device Selection
            deviceSelectionMenuItem = new NativeItem("Device Selection", "Select the devices you will be using during your rides");
            deviceSelectionMenuItem.Enabled = false;
            deviceSettingsSubMenu.Add(deviceSelectionMenuItem);
            
            deviceSelectionMenuItem.Activated += (sender, itemArgs) =>
            {
                if (deviceSelectionMenuItem.Enabled)
                {
                    CloseMenus();
                    deviceSelectionView.Open();
                }
            };
            // Trainer Difficulty
            DifficultyLevel[] trainerDifficultyLevels = new DifficultyLevel[]{new DifficultyLevel(0), new DifficultyLevel(25),
                                                                              new DifficultyLevel(50), new DifficultyLevel(75),
                                                                              new DifficultyLevel(100), new DifficultyLevel(Config.TRAINER_CONTROL_DISABLED_DIFFICULTY)}; // 0, 25, 50, 75, 100%, ERG
            trainerDiffMenuItem = new NativeListItem<DifficultyLevel>(Utils.Format(Properties.Strings.TrainerDifficultyMenuItem), Utils.Format(Properties.Strings.TrainerDifficultyMenuDescription), trainerDifficultyLevels);
            trainerDiffMenuItem.Enabled = false;
            
            if (Config.TrainerDifficulty == Config.TRAINER_CONTROL_DISABLED_DIFFICULTY)
            {
                // ERG Mode
                trainerDiffMenuItem.SelectedIndex = trainerDifficultyLevels.Length - 1;
            }
            else
            {
                // % Difficulty Mode
                trainerDiffMenuItem.SelectedIndex = Config.TrainerDifficulty / (100 / (trainerDifficultyLevels.Length - 2));
            }
            deviceSettingsSubMenu.Add(trainerDiffMenuItem);
            
            trainerDiffMenuItem.ItemChanged += (sender, itemArgs) =>
            {
                Config.TrainerDifficulty = itemArgs.Object.level;
            };
            
            // Virtual gearing
            var gearingTypes = new VirtualGearBox.GearingType[] { VirtualGearBox.GearingType.None, VirtualGearBox.GearingType.Manual, VirtualGearBox.GearingType.Auto, VirtualGearBox.GearingType.Native };
            virtualGearsMenuItem = new NativeListItem<VirtualGearBox.GearingType>(Utils.Format(Properties.Strings.VirtualGearsMenuItem), Utils.Format(Properties.Strings.VirtualGearsMenuDescription), gearingTypes);
            virtualGearsMenuItem.Enabled = false;
            // IndexOf returns -1 if the saved type is not one of these four.
            virtualGearsMenuItem.SelectedIndex = Array.IndexOf(gearingTypes, Config.VirtualGears.CurrentGearingType);
            deviceSettingsSubMenu.Add(virtualGearsMenuItem);
            
            virtualGearsMenuItem.ItemChanged += (sender, args) =>
            {
                // Native gearing is only accepted when a device that supports it is present;
                // otherwise both the value and the list selection fall back to None, so the menu
                // and Config stay in agreement.
                if (args.Object == VirtualGearBox.GearingType.Native && !DataTransceiver.IsNativeGearingDevicePresent())
                {
                    args.Object = VirtualGearBox.GearingType.None;
                    virtualGearsMenuItem.SelectedIndex = Array.IndexOf(gearingTypes, VirtualGearBox.GearingType.None);
                }
                Config.VirtualGears.CurrentGearingType = args.Object; //Changing also the VirtualGearBox object
                // Assigning the property to itself is what triggers the save, because the line
                // above changed only a field inside the object and did not go through the setter.
                Config.VirtualGears = Config.VirtualGears; // This will force saving the current virtual gear config
                // The gearbox is reset after any change of gearing type, so no gear state from the
                // previous type carries over.
                DataTransceiver.VirtualGearBox.GearReset(true);
            };
            
            // Road feel feature
            trainerRoadFeelMenuItem = new NativeCheckboxItem(Utils.Format(Properties.Strings.RoadFeelMenuItem), Utils.Format(Properties.Strings.RoadFeelMenuDescription), Config.ActivateRoadFeel);
            deviceSettingsSubMenu.Add(trainerRoadFeelMenuItem);
            trainerRoadFeelMenuItem.Enabled = false;
            trainerRoadFeelMenuItem.CheckboxChanged += (sender, args) =>
            {
                Config.ActivateRoadFeel = trainerRoadFeelMenuItem.Checked;
            };
            
            mainMenu.AddSubMenu(deviceSettingsSubMenu);

            // Put the sub menu in the menu pool
            menuPool.Add(deviceSettingsSubMenu);
            #endregion

            //   ###    #####  ####### #     # #######
            //  #   #  #     # #     # #     #    #
            // #     # #       #     # #     #    #   
            // #     # #  #### #     # #     #    #   
            // ####### #     # #     # #     #    #   
            // #     # #     # #     # #     #    #   
            // #     #  #####  #######  #####     #
            #region About menu items

            aboutMenuItem = new NativeItem(Utils.Format(Properties.Strings.AboutMenuItem), Utils.Format(Properties.Strings.AboutMenuDescription));
            aboutMenuItem.Enabled = true;
            aboutMenuItem.Activated += (sender, args) =>
            {
                CloseMenus();
                aboutInfoView.Open();
            };
            mainMenu.Add(aboutMenuItem);

            #endregion
            #endregion

            #region Course selection dialog

            // Initialize course selection dialog. Allow some space to be centered
            courseSelectionView = new CourseSelectionView(Utils.Format(Properties.Strings.CourseSelectionTitle), new SizeF(0.6f, 0.8f));
            courseSelectionView.ImperialUnits = Config.Imperial;
            courseSelectionView.Centered = false;
            courseSelectionView.Visible = false;
            #endregion

            #region Workout selection dialog

            // Initialize workout selection dialog. Allow some space to be centered
            workoutSelectionView = new WorkoutSelectionView(Utils.Format(Properties.Strings.WorkoutSelectionTitle), new SizeF(0.6f, 0.8f));
            workoutSelectionView.Centered = false;
            workoutSelectionView.Visible = false;
            workoutSelectionView.OnClose += (sender, args) =>
            {
                // While a workout HUD is showing, closing returns to the main menu. Otherwise the
                // workout list is shown again so another plan can be chosen.
                if (workoutHUD.Visible)
                {
                    // Workout is running, we can close both the view and the dialog
                    mainMenu.Visible = true;
                    workoutSelectionSubmenu.Visible = false;
                }
                else
                {
                    // Just close the workout view, not the Workout menu
                    mainMenu.Visible = false;
                    workoutSelectionSubmenu.Visible = true;
                }
            };
            #endregion

            #region Summary dialog

            // Initialize finish ride summary dialog. Allow some space to be centered
            activitySummaryView = new ActivitySummaryView(Utils.Format(Properties.Strings.ActivitySummaryTitle), new SizeF(0.6f, 0.8f));
            activitySummaryView.ImperialUnits = Config.Imperial;
            activitySummaryView.Centered = false;
            activitySummaryView.Visible = false;
            activitySummaryView.OnActivityDiscarded += delegate (string activityName, string activityFile)
            {
                // A new dialog is built for each discard request, so its confirm handler captures
                // this activity's file path.
                discardFileConfirmationDialog = new ConfirmationDialog(Utils.LineWrap(Utils.Format(Properties.Strings.DiscardActivityTitle), 100), Utils.Format(Properties.Strings.DiscardActivityDialog), new SizeF(0.4f, 0.3f));
                discardFileConfirmationDialog.Centered = false;
                discardFileConfirmationDialog.Visible = false;
                discardFileConfirmationDialog.OnConfirm += (bool confirmed) =>
                {
                    // The path is checked at confirm time, because the file may already be gone by
                    // then.
                    if (confirmed && File.Exists(activityFile))
                    {
                        DirectoryInfo directory = new DirectoryInfo(Path.GetDirectoryName(activityFile));
                        
                        // Remove all files with different extensions that start with the activity name
                        string baseName = Path.GetFileNameWithoutExtension(activityFile);
                        // Only names that go on with "." or "_" (the FIT file, its images and
                        // screenshots) are this activity's; another file whose name merely begins
                        // with the base name is kept.
                        foreach (FileInfo file in directory.EnumerateFiles(baseName + "*").Where(f => f.Name.StartsWith(baseName + ".") || f.Name.StartsWith(baseName + "_")))
                            file.Delete();
                        
                        Notification.PostTicker(Utils.Format(Properties.Strings.ActivityRemoved, baseName), true, true);
                    }
                };
                CloseMenus();
                discardFileConfirmationDialog.Open();
            };
            activitySummaryView.OnActivityAccepted += delegate (string activityName, string filename)
            {
                // Accepting always calls Upload; the empty string is sent as the third argument.
                StravaAPI.Upload(filename, activityName, "");
            };
            #endregion

            #region Device selection dialog

            // Initialize device selection dialog. Allow some space to be centered
            deviceSelectionView = new DeviceSelectionView("Device Selection", new SizeF(0.6f, 0.8f));
            deviceSelectionView.Centered = false;
            deviceSelectionView.Visible = false;
            #endregion
            
            #region About dialog

            // Initialize about dialog. Allow some space to be centered
            aboutInfoView = new AboutInfoView(Utils.Format(Properties.Strings.AboutSoltaRexTitle, Config.ModVersion), new SizeF(0.45f, 0.6f));
            aboutInfoView.Centered = false;
            aboutInfoView.Visible = false;
            #endregion

            #region Set up Ingame HUD

            // Prepare the information dialog, but don't activate it until the workout is selected
            // Valid values for this dialog are 0.18f, 0.25f and 0.36f
            workoutDefinitionView = new WorkoutDefinitionView(new SizeF(0.18f, 0.36f));
            workoutDefinitionView.Visible = false;

            // Prepare the workout HUD, but don't activate it until the workout is selected
            workoutHUD = new WorkoutHUD(new SizeF(0.4f, 0.25f));
            workoutHUD.Visible = false;

            // Prepare the environment HUD, but don't activate it until the bike is mounted
            environmentHUD = new EnvironmentHUD(new SizeF(0.14f, 0.16f));
            environmentHUD.Visible = false;

            #endregion
        }
        #endregion

        //  #####     #    #       #       ######                 #       ###  #####  ####### #######    #     #####  #     # 
        // #     #   # #   #       #       #     #                #        #  #     # #          #      # #   #     # #     # 
        // #        #   #  #       #       #     #                #        #  #       #          #     #   #  #       #     # 
        // #        #     # #       #       ######  #####         #        #  #  #### #####      #    #     #  #####  ####### 
        // #        ####### #       #       #     #                #        #  #     # #          #    #######       # #     # 
        // #     #  #     # #       #       #     #                #        #  #     # #          #    #     # #     # #     # 
        //  #####   #     # ####### ####### ######                ####### ###  #####  #######    #    #     #  #####  #     # 

        #region Menu Assignment by user code

        /// <summary>
        /// Set a handler for selecting the activate mod menu item
        /// </summary>
        /// <param name="handler">Event handler</param>
        public static void SetActivateModHandler(EventHandler handler)
        {
            activateModMenuItem.Activated += handler;
        }

        /// <summary>
        /// Set a handler for selecting a bike
        /// </summary>
        /// <param name="handler">Event handler</param>
        public static void SetSelectBikeHandler(ItemChangedEventHandler<string> handler)
        {
            bikeListMenuItem.ItemChanged += handler;
        }

        /// <summary>
        /// Set a handler for selecting a ped
        /// </summary>
        /// <param name="handler">Event handler</param>
        public static void SetSelectPedHandler(ItemChangedEventHandler<string> handler)
        {
            pedListMenuItem.ItemChanged += handler;
        }

        /// <summary>
        /// Set a handler for course selection
        /// </summary>
        /// <param name="handler">Event handler</param>
        public static void SetCourseSelectedHandler(CourseSelectionView.CourseSelectEventHandler handler)
        {
            courseSelectionView.OnCourseSelected += handler;
        }

        /// <summary>
        /// Set a handler for workout selection
        /// </summary>
        /// <param name="handler">Event handler</param>
        public static void SetWorkoutSelectedHandler(WorkoutSelectionView.WorkoutSelectEventHandler handler)
        {
            workoutSelectionView.OnWorkoutSelected += handler;
        }
        
        /// <summary>
        /// Set a handler for sending last session logs
        /// </summary>
        /// <param name="handler">Event handler</param>
        public static void SetLogSendingHandler(AboutInfoView.SendLogsEventHandler handler)
        {
            aboutInfoView.OnSendLogs += handler;
        }

        /// <summary>
        /// Set a handler for device configuration changes
        /// </summary>
        /// <param name="handler">Event handler</param>
        public static void SetDeviceConfigChangeHandler(DeviceSelectionView.DeviceConfigChangeEventHandler handler)
        {
            deviceSelectionView.OnDeviceConfigured += handler;
        }

        /// <summary>
        /// Set the course retriever from the course retriever class
        /// </summary>
        /// <param name="courseRetriever"></param>
        public static void SetCourseRetriever(Courses.CourseRetriever courseRetriever)
        {
            courseSelectionView.courseRetriever = courseRetriever;
        }

        /// <summary>
        /// Set a handler for saving activity menu item
        /// </summary>
        /// <param name="handler">Event handler</param>
        public static void SetSaveActivityHandler(EventHandler handler)
        {
            saveActivityMenuItem.Activated += handler;
        }

        /// <summary>
        /// Set the current activity value and move to summary screen
        /// </summary>
        /// <param name="activity">Activity that has ended</param>
        public static void SetCurrentActivityAndOpenSummary(Activity activity)
        {
            // Configure the summary dialog
            activitySummaryView.ActivityInfo = activity;

            // Hide whatever menu was activated
            CloseMenus();
            CloseWorkoutWindows();
            activitySummaryView.Open();
        }

        /// <summary>
        /// Set the handler for multiplayer server connection when selected in menu
        /// </summary>
        /// <param name="handler">Event handler</param>
        public static void SetJoinMultiplayerHandler(EventHandler handler)
        {
            joinMultiplayerRideMenuItem.Activated += handler;
        }

        #endregion

        ////  #####  #######     #    #     #    #    ######  ####### ####### 
        //// #     #    #       # #   ##    #   # #   #     # #       #       
        //// #          #      #   #  # #   #  #   #  #     # #       #       
        //// #          #     #     # #  #  # #     # ######  #####   #####   
        //// #          #     ####### #   # # ####### #   #   #       #       
        //// #     #    #     #     # #    ## #     # #    #  #       #       
        ////  #####     #     #     # #     # #     # #     # ####### #######

        #region Interfaces with other classes

        /// <summary>
        /// Setup the course selection menu with available courses
        /// </summary>
        /// <param name="courseLib">Library of courses</param>
        public static void SetCourseList(Courses.CourseRetriever.CourseLibrary courseLib)
        {
            // Replacing the list resets the index, so a previous selection cannot point past the
            // end of a shorter list.
            courseSelectionView.ItemList = courseLib.toCourseList();
            courseSelectionView.Index = 0; // Reset course index to zero
        }

        /// <summary>
        /// Set the course name in main menu
        /// </summary>
        /// <param name="courseName">Course name</param>
        public static void SetSelectedCourseName(string courseName)
        {
            // Only the empty string clears the label; a null name is formatted as "()".
            if (courseName != "")
                courseSelectionMenuItem.AltTitle = $"({courseName})";
            else
                courseSelectionMenuItem.AltTitle = $"";
        }

        /// <summary>
        /// Set the workout plan menu with available workouts
        /// </summary>
        /// <param name="workoutLib">Library of workout plans</param>
        public static void SetWorkoutPlanList(Workouts.WorkoutLibrary workoutLib)
        {
            // Clears the list before adding, so repeated calls don't duplicate entries. A null
            // library or plan list leaves the submenu empty, with no placeholder.
            workoutSelectionSubmenu.Items.Clear();

            var planInfoList = workoutLib?.PlanList;

            if (planInfoList != null)
            {
                foreach (Workouts.PlanInfo plan in planInfoList)
                {
                    if (plan.Hide == false)
                    {
                        // Titles are cut to 40 characters and descriptions to 140 to fit the menu.
                        // A null name is passed through unchanged.
                        string name = plan.Name?.Substring(0, Math.Min(plan.Name.Length, 40));
                        string description = plan.Description?.Substring(0, Math.Min(plan.Description.Length, 140));

                        NativeItem option;
                        if (description != null)
                            option = new NativeItem(name, description);
                        else
                            option = new NativeItem(name);
                        option.Enabled = true;
                        // Each handler captures its own plan, because foreach gives every
                        // iteration a new variable.
                        option.Activated += (s, e) =>
                        {
                            CloseMenus();
                            workoutSelectionView.TrainingPlan = plan;
                            workoutSelectionView.Open();
                            workoutSelectionSubmenu.Visible = false;
                        };
                        workoutSelectionSubmenu.Add(option);
                    }
                }
            }
        }

        /// <summary>
        /// Set the workout interval definition and activate the workout HUD
        /// </summary>
        /// <param name="workout">Workout definition</param>
        public static void SetWorkout(Workouts.Workout workout)
        {
            workoutDefinitionView.Workout = workout;
            workoutDefinitionView.Visible = true;

            workoutHUD.Workout = workout;
            workoutHUD.Visible = true;
        }

        /// <summary>
        /// Store the environment variables and send to the environment HUD
        /// </summary>
        /// <param name="slope">Slope in third person view</param>
        /// <param name="windspeed">Wind speed</param>
        /// <param name="windDir">Wind direction</param>
        public static void SetEnvironmentParameters(float slope, float windspeed, float windDir)
        {
            environmentHUD.Slope = slope;
            environmentHUD.WindSpeed = windspeed;
            environmentHUD.WindDirection = windDir;
        }

        /// <summary>
        /// Move to next workout segment in the workout definition view
        /// </summary>
        /// <param name="previousSegment">Segment that has ended</param>
        /// <param name="currentSegment">Segment that starts</param>
        public static void WorkoutSegmentChanged(Workouts.WorkoutSegment previousSegment, Workouts.WorkoutSegment currentSegment)
        {
            // Mark the previous segment as completed
            workoutDefinitionView.MarkSegmentCompleted(previousSegment);
            
            // Highlight steps in the workout view
            workoutDefinitionView.HighlightWorkoutSegment(currentSegment);
        }

        /// <summary>
        /// Show division notes in the banner
        /// </summary>
        /// <param name="note">Note string</param>
        /// <param name="duration">Display time in milliseconds</param>
        public static void WorkoutNoteEvent(string note, long duration)
        {
            // Show notes in white
            Banner.ShowNote(note, duration, false);
        }

        /// <summary>
        /// Hide the workout HUD and definition view and show the finish banner
        /// </summary>
        /// <param name="previousSegment">Last segment of the workout</param>
        /// <param name="currentSegment">Current segment</param>
        public static void WorkoutFinished(Workouts.WorkoutSegment previousSegment, Workouts.WorkoutSegment currentSegment)
        {
            // Closes any pending abandon prompt first, so it cannot confirm a workout that has
            // already ended.
            CloseAbandonWorkoutConfirmationDialog();
            workoutHUD.Visible = false;

            // Mark the last segment complete and close the workout definition screen
            workoutDefinitionView.MarkSegmentCompleted(previousSegment);
            workoutDefinitionView.Visible = false;
            Banner.ShowFinishWorkout();
        }

        /// <summary>
        /// Warn when the strava API is connected or disconnected. This controls
        /// the availability of the Connect with Strava menu
        /// </summary>
        /// <param name="connected">True if connected</param>
        public static void StravaConnected(bool connected)
        {
            // Check if the API is connected or not and make the item accordingly
            if(connected){
                stravaMenuItem.Title = Utils.Format(Properties.Strings.StravaLinked);
            }
            else
            {
                stravaMenuItem.Title = Utils.Format(Properties.Strings.StravaNotLinked);
            }
            // The item is disabled once linked, so authentication cannot be started again until
            // the connection reports disconnected.
            stravaMenuItem.Enabled = !connected;
        }

        /// <summary>
        /// Close all menus and submenus
        /// </summary>
        public static void CloseMenus()
        {
            // Close Scaleform menus
            menuPool.HideAll();

            // Closing the menus brings the auto-open flag back to its configured value.
            MenuAutoOpenStatus = Config.MenuAutoOpen;
        }

        /// <summary>
        /// Close active workout windows
        /// </summary>
        public static void CloseWorkoutWindows()
        {
            // Close Scaleform workout windows
            workoutDefinitionView.Visible = false;
            workoutHUD.Visible = false;
        }

        /// <summary>
        /// Main loop to process active menus and HUD screens
        /// </summary>
        public static void Process()
        {
            // Show header only when the main menu is activated
            MenuHeader.Visible = mainMenu.Visible;

            // Only show the environment HUD when the radar is shown, there are no pop ups
            // and the bike is mounted (Data Transceiver is ok)
            if (environmentHUD != null)
            {
                // Worked out every frame. It relies on the views built in the constructor, because
                // AnyPopUpVisible reads several of them without a null check.
                environmentHUD.Visible = Hud.IsRadarVisible && !AnyPopUpVisible && DataTransceiver.IsDTOK;
            }

            // Process all registered menus
            menuPool.Process();
            courseSelectionView?.Update();
            workoutSelectionView?.Update();
            activitySummaryView?.Update();
            deviceSelectionView?.Update();
            discardFileConfirmationDialog?.Update();
            abandonWorkoutConfirmationDialog?.Update();
            aboutInfoView?.Update();

            // Update the workout and environment HUDs
            workoutDefinitionView?.Update();
            workoutHUD?.Update();
            environmentHUD?.Update();
            
        }
        #endregion

        // #     # ####### #       ######  ####### ######   #####  
        // #     # #       #       #     # #       #     # #     # 
        // #     # #       #       #     # #       #     # #       
        // ####### #####   #       ######  #####   ######   #####  
        // #     # #       #       #       #       #   #         # 
        // #     # #       #       #       #       #    #  #     # 
        // #     # ####### ####### #       ####### #     #  #####  

        #region Menu Helpers
        /// <summary>
        /// Return true if any Scaleform menu window is open
        /// </summary>
        public static bool AreAnyVisible
        {
            get
            {
                // LemonUI tracks the pool of visible menus and can check it for us
                return menuPool.AreAnyVisible;
            }
        }

        /// <summary>
        /// Return true if any of the special pop up screens are visible
        /// </summary>
        public static bool AnyPopUpVisible
        {
            get
            {
                return (activitySummaryView.Visible ||
                        courseSelectionView.Visible ||
                        workoutSelectionView.Visible ||
                        deviceSelectionView.Visible ||
                        (discardFileConfirmationDialog != null && discardFileConfirmationDialog.Visible) ||
                        (abandonWorkoutConfirmationDialog != null && abandonWorkoutConfirmationDialog.Visible) ||
                        aboutInfoView.Visible);
            }
        }

        /// <summary>
        /// Enable or disable the join multiplayer ride menu item
        /// </summary>
        /// <param name="enable">True to enable</param>
        public static void MultiplayerOptions(bool enable)
        {
            if (enable)
            {
                joinMultiplayerRideMenuItem.Enabled = true;
            }
            else
            {
                joinMultiplayerRideMenuItem.Enabled = false;
            }
        }

        /// <summary>
        /// Enable the workout selection menu
        /// </summary>
        public static void EnableWorkoutMenu()
        {
            workoutSelectionSubmenuItem.Enabled = true;
        }

        /// <summary>
        /// Ask the user to confirm ending the workout
        /// </summary>
        /// <param name="workout">Workout definition</param>
        public static void ConfirmWorkoutFinished(Workouts.Workout workout)
        {
            // A dialog that is already showing is kept as it is, so repeated requests do not stack
            // prompts or attach extra handlers to it.
            if ((abandonWorkoutConfirmationDialog == null) || (!abandonWorkoutConfirmationDialog.Visible))
            { 
                abandonWorkoutConfirmationDialog = new ConfirmationDialog(Utils.LineWrap(Utils.Format(Properties.Strings.FinishWorkoutTitle), 100), Utils.Format(Properties.Strings.FinishWorkoutDialog, workout.Name), new SizeF(0.4f, 0.3f));
                abandonWorkoutConfirmationDialog.Centered = false;
                abandonWorkoutConfirmationDialog.OnConfirm += (bool confirmed) =>
                {
                    if (confirmed)
                    {
                        // User requires the interval to end now
                        workout.End();
                        Notification.PostTicker(Utils.Format(Properties.Strings.WorkoutFinished), true, true);
                    }
                };
                CloseMenus();
                abandonWorkoutConfirmationDialog.Open();
            }
        }

        /// <summary>
        /// Close the confirmation dialog if it's open
        /// </summary>
        public static void CloseAbandonWorkoutConfirmationDialog()
        {
            abandonWorkoutConfirmationDialog?.Close();
        }
        #endregion
    }
}
