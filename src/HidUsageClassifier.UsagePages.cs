internal partial class HidUsageClassifier {
    [Rewired.CustomObfuscation(rename=false)]
    [Rewired.CustomClassObfuscation(renamePrivateMembers=true,renamePubIntMembers=false)]
    public static class GenericDesktop {

        /// <summary>
        /// Casts the raw usage to GenericDesktopUsage and matches three members. A usage with no
        /// named member, such as 0x0A, is still a valid cast and falls to default. So only 4, 5 and
        /// 8 return true; 2 (Mouse) and 6 (Keyboard) return false.
        /// </summary>
        public static bool IsJoystick(ushort usage) {
            switch ((GenericDesktopUsage)usage) {
                case GenericDesktopUsage.Joystick:
                case GenericDesktopUsage.Gamepad:
                case GenericDesktopUsage.MultiAxisController:
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Tests two inclusive numeric ranges rather than named members, so the result follows the
        /// enum's numeric layout: 0x30–0x38 (XAxis through Wheel) and 0x40–0x46 (Vx through Vno).
        /// For HatSwitch 0x39 the first test fails because 0x39 &gt; 0x38 and the second because
        /// 0x39 &lt; 0x40, so it gives false. That keeps the axis and hat sets apart on this page,
        /// and IsHatSwitch reports hats separately.
        /// </summary>
        public static bool IsAxis(ushort usage) {
            if (usage >= (ushort)GenericDesktopUsage.XAxis && usage <= (ushort)GenericDesktopUsage.Wheel) return true;
            if (usage >= (ushort)GenericDesktopUsage.Vx && usage <= (ushort)GenericDesktopUsage.Vno) return true;
            return false;
        }

        /// <summary>
        /// Only Start, Select and the four Dpad usages count as buttons. Every System usage from
        /// 0x80 to 0xA8 returns false, as do HatSwitch and any value with no member.
        /// </summary>
        public static bool IsButton(ushort usage) {
            switch ((GenericDesktopUsage)usage) {
                case GenericDesktopUsage.Start:
                case GenericDesktopUsage.Select:
                case GenericDesktopUsage.DpadUp:
                case GenericDesktopUsage.DpadDown:
                case GenericDesktopUsage.DpadRight:
                case GenericDesktopUsage.DpadLeft:
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Usage values within the Generic Desktop page. The underlying type is ushort, so any
        /// usage from a report can be cast to it even when no member matches. The same numbers mean
        /// other things on other pages: 0xB0 here is DeviceUsage176, while on the simulation page
        /// it is Aileron. A value must therefore be read together with its page, as the page
        /// dispatch in HidUsageClassifier does.
        /// </summary>
        public enum GenericDesktopUsage : ushort {
            Undefined = 0,
            Pointer = 1,
            Mouse = 2,
            Reserved3 = 3,
            Joystick = 4,
            Gamepad = 5,
            Keyboard = 6,
            Keypad = 7,
            MultiAxisController = 8,
            Reserved9 = 9,
            /// <summary>
            /// XAxis and Wheel bound the first IsAxis range, and Vx and Vno bound the second.
            /// Changing these values, or adding a member numerically inside those bounds, changes
            /// which usages count as axes.
            /// </summary>
            XAxis = 0x30,
            YAxis = 0x31,
            ZAxis = 0x32,
            RxAxis = 0x33,
            RyAxis = 0x34,
            RzAxis = 0x35,
            Slider = 0x36,
            Dial = 0x37,
            Wheel = 0x38,
            /// <summary>
            /// HatSwitch at 0x39 lies outside both IsAxis ranges and is not listed in IsButton, so
            /// on this page only IsHatSwitch recognizes it.
            /// </summary>
            HatSwitch = 0x39,
            CountedBuffer = 0x3A,
            ByteCount = 0x3B,
            MotionWakeup = 0x3C,
            /// <summary>
            /// Start and Select at 0x3D and 0x3E fall in the gap between the two axis ranges and
            /// are classed as buttons by IsButton.
            /// </summary>
            Start = 0x3D,
            Select = 0x3E,
            Vx = 0x40,
            Vy = 0x41,
            Vz = 0x42,
            Vbrx = 0x43,
            Vbry = 0x44,
            Vbrz = 0x45,
            Vno = 0x46,
            SystemControl = 0x80,
            SystemPowerDown = 0x81,
            SystemSleep = 0x82,
            SystemWakeUp = 0x83,
            SystemContextMenu = 0x84,
            SystemMainMenu = 0x85,
            SystemAppMenu = 0x86,
            SystemMenuHelp = 0x87,
            SystemMenuExit = 0x88,
            SystemMenuSelect = 0x89,
            SystemMenuRight = 0x8A,
            SystemMenuLeft = 0x8B,
            SystemMenuUp = 0x8C,
            SystemMenuDown = 0x8D,
            SystemColdRestart = 0x8E,
            SystemWarmRestart = 0x8F,
            DpadUp = 0x90,
            DpadDown = 0x91,
            DpadRight = 0x92,
            DpadLeft = 0x93,
            SystemDock = 0xA0,
            SystemUndock = 0xA1,
            SystemSetup = 0xA2,
            SystemBreak = 0xA3,
            SystemDebugMenu = 0xA4,
            SystemMenuPicker = 0xA6,
            /// <summary>
            /// Shares 0xA6 with SystemMenuPicker, so the two names are equal values. A switch can
            /// list only one of them as a case, and converting 0xA6 back to a name may yield either
            /// one. No member has the value 0xA5.
            /// </summary>
            SystemMenuPickerAlternate = 0xA6,
            SystemDisplayInvert = 0xA7,
            SystemDisplayToggle = 0xA8,
            /// <summary>
            /// DeviceUsage176 through DeviceUsage183 cover 0xB0–0xB7. None of the methods here
            /// lists them, so on this page they are neither axes, buttons nor joystick kinds.
            /// </summary>
            DeviceUsage176 = 0xb0,
            DeviceUsage177 = 0xb1,
            DeviceUsage178 = 0xb2,
            DeviceUsage179 = 0xb3,
            DeviceUsage180 = 0xb4,
            DeviceUsage181 = 0xb5,
            DeviceUsage182 = 0xb6,
            DeviceUsage183 = 0xb7,
        }


    }
    /// <summary>
    /// Classifies simulation-page usages. Between IsSimulationAxis and IsSimulationButton, every
    /// value from 0xB0 to 0xD0 is claimed by exactly one of the two, and values outside that span
    /// by neither.
    /// </summary>
    public static class SimulationUsages { 
        /// <summary>
        /// The switch has no default, so a non-matching usage drops to the range test after it.
        /// 0xBB (Throttle) returns true from the switch. 0xC5 fails the switch but passes 0xC3 ≤
        /// 0xC5 ≤ 0xD0. 0xC1 fails both and gives false here, because it is classed as a button
        /// instead.
        /// </summary>
        public static bool IsSimulationAxis(ushort a) {
            switch ((SimulationUsage)a) {
                case SimulationUsage.Aileron:
                case SimulationUsage.AileronTrim:
                case SimulationUsage.AntiTorqueControl:
                case SimulationUsage.CollectiveControl:
                case SimulationUsage.DiveBrake:
                case SimulationUsage.Elevator:
                case SimulationUsage.ElevatorTrim:
                case SimulationUsage.Rudder:
                case SimulationUsage.Throttle:
                case SimulationUsage.ToeBrake:
                    return true;
            }
            return a >= (ushort)SimulationUsage.SimulationUsage195 && a <= (ushort)SimulationUsage.SimulationUsage208;
        }
        /// <summary>
        /// The nine members here are exactly the values in 0xB0–0xC2 that IsSimulationAxis does not
        /// list. Adding a case here without removing it there would make a usage both an axis and a
        /// button.
        /// </summary>
        public static bool IsSimulationButton(ushort a) {
            switch ((SimulationUsage)a) {
                case SimulationUsage.AutopilotEnable:
                case SimulationUsage.ChaffRelease:
                case SimulationUsage.ElectronicCountermeasures:
                case SimulationUsage.FlightCommunications:
                case SimulationUsage.FlareRelease:
                case SimulationUsage.LandingGear:
                case SimulationUsage.Trigger:
                case SimulationUsage.SimulationUsage193:
                case SimulationUsage.SimulationUsage194:
                    return true;
                default:
                    return false;
            }
        }
        /// <summary>
        /// Members run from 0xB0 to 0xD0 with no gaps. Usages below 0xB0 have no member and are
        /// rejected by both classifiers.
        /// </summary>
        public enum SimulationUsage : ushort {
            Aileron = 0xB0,
            AileronTrim = 0xB1,
            AntiTorqueControl = 0xB2,
            AutopilotEnable = 0xB3,
            ChaffRelease = 0xB4,
            CollectiveControl = 0xB5,
            DiveBrake = 0xB6,
            ElectronicCountermeasures = 0xB7,
            Elevator = 0xB8,
            ElevatorTrim = 0xB9,
            Rudder = 0xBA,
            Throttle = 0xBB,
            FlightCommunications = 0xBC,
            FlareRelease = 0xBD,
            LandingGear = 0xBE,
            ToeBrake = 0xBF,
            Trigger = 0xC0,
            SimulationUsage193 = 0xC1,
            SimulationUsage194 = 0xC2,
            SimulationUsage195 = 0xC3,
            SimulationUsage196 = 0xC4,
            SimulationUsage197 = 0xC5,
            SimulationUsage198 = 0xC6,
            SimulationUsage199 = 0xC7,
            SimulationUsage200 = 0xC8,
            SimulationUsage201 = 0xC9,
            SimulationUsage202 = 0xCA,
            SimulationUsage203 = 0xCB,
            SimulationUsage204 = 0xCC,
            SimulationUsage205 = 0xCD,
            SimulationUsage206 = 0xCE,
            SimulationUsage207 = 0xCF,
            SimulationUsage208 = 0xD0,
        }
    }
    /// <summary>
    /// Classifies consumer-page usages. No usage on this page is treated as an axis, so only the
    /// button test decides anything.
    /// </summary>
    public static class ConsumerUsages {
        /// <summary>
        /// Returns false whatever the usage, which makes IsAxisUsage false for every consumer-page
        /// usage.
        /// </summary>
        public static bool IsConsumerAxis(ushort a) {
            return false;
        }
        /// <summary>
        /// Works on decimal literals, not on ConsumerUsage members, so the enum does not decide the
        /// result. For example, 54, 134, 241, 257 and 512 have members yet return false, while 323
        /// is accepted. All range ends are inclusive.
        /// </summary>
        public static bool IsConsumerButton(ushort a) {
            // The thresholds 245 and 323 split the usages into three bands: up to 245, 246–323,
            // and above 323. Each usage is then tested only against the ranges of its own band.
            // For example, 100 passes 96 ≤ 100 ≤ 102.
            if (a <= 245) {
                return (a >= 32 && a <= 34)
                    || (a >= 48 && a <= 53)
                    || (a >= 64 && a <= 72)
                    || (a >= 96 && a <= 102)
                    || (a >= 129 && a <= 133)
                    || (a >= 135 && a <= 158)
                    || (a >= 160 && a <= 164)
                    || (a >= 176 && a <= 185)
                    || a == 187 || a == 188 || a == 190
                    || (a >= 192 && a <= 206)
                    || a == 226
                    || (a >= 229 && a <= 234)
                    || a == 240
                    || (a >= 242 && a <= 245);
            }
            // Reached only for 246–323. Values 246–255 match nothing in this band, so 250 gives
            // false, while 263 passes 262 ≤ 263 ≤ 264.
            if (a <= 323) {
                return a == 256 || a == 258 || a == 260
                    || (a >= 262 && a <= 264)
                    || a == 323;
            }
            // Reached only for usages above 323. Values 324–335 and anything past 572, including
            // 65535, give false, while 400 passes 385 ≤ 400 ≤ 418.
            return (a >= 336 && a <= 341)
                || (a >= 369 && a <= 372)
                || (a >= 385 && a <= 418)
                || a == 420 || a == 421
                || (a >= 513 && a <= 521)
                || (a >= 538 && a <= 572);
        }
        /// <summary>
        /// Named members for consumer-page usages, listed mostly in ascending order.
        /// ConsumerUsage323 is placed after ConsumerUsage418, which does not affect any value.
        /// Apart from 0xFFFF, the largest member is 0x23C (572), the same upper bound that
        /// IsConsumerButton uses.
        /// </summary>
        public enum ConsumerUsage : ushort {
            ConsumerUsage1 = 0x1,
            ConsumerUsage2 = 0x2,
            ConsumerUsage3 = 0x3,
            ConsumerUsage32 = 0x20,
            ConsumerUsage33 = 0x21,
            ConsumerUsage34 = 0x22,
            ConsumerUsage48 = 0x30,
            ConsumerUsage49 = 0x31,
            ConsumerUsage50 = 0x32,
            ConsumerUsage51 = 0x33,
            ConsumerUsage52 = 0x34,
            ConsumerUsage53 = 0x35,
            ConsumerUsage54 = 0x36,
            ConsumerUsage64 = 0x40,
            ConsumerUsage65 = 0x41,
            ConsumerUsage66 = 0x42,
            ConsumerUsage67 = 0x43,
            ConsumerUsage68 = 0x44,
            ConsumerUsage69 = 0x45,
            ConsumerUsage70 = 0x46,
            ConsumerUsage71 = 0x47,
            ConsumerUsage72 = 0x48,
            ConsumerUsage96 = 0x60,
            ConsumerUsage97 = 0x61,
            ConsumerUsage98 = 0x62,
            ConsumerUsage99 = 0x63,
            ConsumerUsage100 = 0x64,
            ConsumerUsage101 = 0x65,
            ConsumerUsage102 = 0x66,
            ConsumerUsage128 = 0x80,
            ConsumerUsage129 = 0x81,
            ConsumerUsage130 = 0x82,
            ConsumerUsage131 = 0x83,
            ConsumerUsage132 = 0x84,
            ConsumerUsage133 = 0x85,
            ConsumerUsage134 = 0x86,
            ConsumerUsage135 = 0x87,
            ConsumerUsage136 = 0x88,
            ConsumerUsage137 = 0x89,
            ConsumerUsage138 = 0x8a,
            ConsumerUsage139 = 0x8b,
            ConsumerUsage140 = 0x8c,
            ConsumerUsage141 = 0x8d,
            ConsumerUsage142 = 0x8e,
            ConsumerUsage143 = 0x8f,
            ConsumerUsage144 = 0x90,
            ConsumerUsage145 = 0x91,
            ConsumerUsage146 = 0x92,
            ConsumerUsage147 = 0x93,
            ConsumerUsage148 = 0x94,
            ConsumerUsage149 = 0x95,
            ConsumerUsage150 = 0x96,
            ConsumerUsage151 = 0x97,
            ConsumerUsage152 = 0x98,
            ConsumerUsage153 = 0x99,
            ConsumerUsage154 = 0x9A,
            ConsumerUsage155 = 0x9B,
            ConsumerUsage156 = 0x9C,
            ConsumerUsage157 = 0x9D,
            ConsumerUsage158 = 0x9E,
            ConsumerUsage160 = 0xA0,
            ConsumerUsage161 = 0xA1,
            ConsumerUsage162 = 0xA2,
            ConsumerUsage163 = 0xA3,
            ConsumerUsage164 = 0xA4,
            ConsumerUsage176 = 0xb0,
            ConsumerUsage177 = 0xb1,
            ConsumerUsage178 = 0xb2,
            ConsumerUsage179 = 0xb3,
            ConsumerUsage180 = 0xb4,
            ConsumerUsage181 = 0xb5,
            ConsumerUsage182 = 0xb6,
            ConsumerUsage183 = 0xb7,
            ConsumerUsage184 = 0xb8,
            ConsumerUsage185 = 0xb9,
            ConsumerUsage186 = 0xba,
            ConsumerUsage187 = 0xbb,
            ConsumerUsage188 = 0xbc,
            ConsumerUsage189 = 0xbd,
            ConsumerUsage190 = 0xbe,
            ConsumerUsage191 = 0xbf,
            ConsumerUsage192 = 0xc0,
            ConsumerUsage193 = 0xc1,
            ConsumerUsage194 = 0xc2,
            ConsumerUsage195 = 0xc3,
            ConsumerUsage196 = 0xc4,
            ConsumerUsage197 = 0xc5,
            ConsumerUsage198 = 0xc6,
            ConsumerUsage199 = 0xc7,
            ConsumerUsage200 = 0xc8,
            ConsumerUsage201 = 0xc9,
            ConsumerUsage202 = 0xca,
            ConsumerUsage203 = 0xcb,
            ConsumerUsage204 = 0xcc,
            ConsumerUsage205 = 0xcd,
            ConsumerUsage206 = 0xce,
            ConsumerUsage224 = 0xe0,
            ConsumerUsage225 = 0xe1,
            ConsumerUsage226 = 0xe2,
            ConsumerUsage227 = 0xe3,
            ConsumerUsage228 = 0xe4,
            ConsumerUsage229 = 0xe5,
            ConsumerUsage230 = 0xe6,
            ConsumerUsage231 = 0xe7,
            ConsumerUsage232 = 0xe8,
            ConsumerUsage233 = 0xe9,
            ConsumerUsage234 = 0xea,
            ConsumerUsage240 = 0xf0,
            ConsumerUsage241 = 0xf1,
            ConsumerUsage242 = 0xf2,
            ConsumerUsage243 = 0xf3,
            ConsumerUsage244 = 0xf4,
            ConsumerUsage245 = 0xf5,
            ConsumerUsage256 = 0x100,
            ConsumerUsage257 = 0x101,
            ConsumerUsage258 = 0x102,
            ConsumerUsage259 = 0x103,
            ConsumerUsage260 = 0x104,
            ConsumerUsage261 = 0x105,
            ConsumerUsage262 = 0x106,
            ConsumerUsage263 = 0x107,
            ConsumerUsage264 = 0x108,
            ConsumerUsage336 = 0x150,
            ConsumerUsage337 = 0x151,
            ConsumerUsage338 = 0x152,
            ConsumerUsage339 = 0x153,
            ConsumerUsage340 = 0x154,
            ConsumerUsage341 = 0x155,
            ConsumerUsage352 = 0x160,
            ConsumerUsage353 = 0x161,
            ConsumerUsage354 = 0x162,
            ConsumerUsage355 = 0x163,
            ConsumerUsage356 = 0x164,
            ConsumerUsage357 = 0x165,
            ConsumerUsage358 = 0x166,
            ConsumerUsage359 = 0x167,
            ConsumerUsage360 = 0x168,
            ConsumerUsage361 = 0x169,
            ConsumerUsage362 = 0x16A,
            ConsumerUsage368 = 0x170,
            ConsumerUsage369 = 0x171,
            ConsumerUsage370 = 0x172,
            ConsumerUsage371 = 0x173,
            ConsumerUsage372 = 0x174,
            ConsumerUsage384 = 0x180,
            ConsumerUsage385 = 0x181,
            ConsumerUsage386 = 0x182,
            ConsumerUsage387 = 0x183,
            ConsumerUsage388 = 0x184,
            ConsumerUsage389 = 0x185,
            ConsumerUsage390 = 0x186,
            ConsumerUsage391 = 0x187,
            ConsumerUsage392 = 0x188,
            ConsumerUsage393 = 0x189,
            ConsumerUsage394 = 0x18A,
            ConsumerUsage395 = 0x18B,
            ConsumerUsage396 = 0x18C,
            ConsumerUsage397 = 0x18D,
            ConsumerUsage398 = 0x18E,
            ConsumerUsage399 = 0x18F,
            ConsumerUsage400 = 0x190,
            ConsumerUsage401 = 0x191,
            ConsumerUsage402 = 0x192,
            ConsumerUsage403 = 0x193,
            ConsumerUsage404 = 0x194,
            ConsumerUsage405 = 0x195,
            ConsumerUsage406 = 0x196,
            ConsumerUsage407 = 0x197,
            ConsumerUsage408 = 0x198,
            ConsumerUsage409 = 0x199,
            ConsumerUsage410 = 0x19A,
            ConsumerUsage411 = 0x19B,
            ConsumerUsage412 = 0x19C,
            ConsumerUsage413 = 0x19D,
            ConsumerUsage414 = 0x19E,
            ConsumerUsage415 = 0x19F,
            ConsumerUsage416 = 0x1A0,
            ConsumerUsage417 = 0x1A1,
            ConsumerUsage418 = 0x1A2,
            ConsumerUsage323 = 0x143,
            ConsumerUsage420 = 0x1A4,
            ConsumerUsage421 = 0x1A5,
            ConsumerUsage512 = 0x200,
            ConsumerUsage513 = 0x201,
            ConsumerUsage514 = 0x202,
            ConsumerUsage515 = 0x203,
            ConsumerUsage516 = 0x204,
            ConsumerUsage517 = 0x205,
            ConsumerUsage518 = 0x206,
            ConsumerUsage519 = 0x207,
            ConsumerUsage520 = 0x208,
            ConsumerUsage521 = 0x209,
            ConsumerUsage538 = 0x21A,
            ConsumerUsage539 = 0x21B,
            ConsumerUsage540 = 0x21C,
            ConsumerUsage541 = 0x21D,
            ConsumerUsage542 = 0x21E,
            ConsumerUsage543 = 0x21F,
            ConsumerUsage544 = 0x220,
            ConsumerUsage545 = 0x221,
            ConsumerUsage546 = 0x222,
            ConsumerUsage547 = 0x223,
            ConsumerUsage548 = 0x224,
            ConsumerUsage549 = 0x225,
            ConsumerUsage550 = 0x226,
            ConsumerUsage551 = 0x227,
            ConsumerUsage552 = 0x228,
            ConsumerUsage553 = 0x229,
            ConsumerUsage554 = 0x22A,
            ConsumerUsage555 = 0x22B,
            ConsumerUsage556 = 0x22C,
            ConsumerUsage557 = 0x22D,
            ConsumerUsage558 = 0x22E,
            ConsumerUsage559 = 0x22F,
            ConsumerUsage560 = 0x230,
            ConsumerUsage561 = 0x231,
            ConsumerUsage562 = 0x232,
            ConsumerUsage563 = 0x233,
            ConsumerUsage564 = 0x234,
            ConsumerUsage565 = 0x235,
            ConsumerUsage566 = 0x236,
            ConsumerUsage567 = 0x237,
            ConsumerUsage568 = 0x238,
            ConsumerUsage569 = 0x239,
            ConsumerUsage570 = 0x23A,
            ConsumerUsage571 = 0x23B,
            ConsumerUsage572 = 0x23C,
            ConsumerUsage65535 = 0xFFFF,
        }
    }
    /// <summary>
    /// Classifies game-page usages with two adjacent ranges that do not overlap: 0x21–0x29 are axes
    /// and 0x2A–0x36 are buttons.
    /// </summary>
    public static class GameUsages {
        /// <summary>
        /// Inclusive range 0x21–0x29 (33–41). For example, 0x29 is an axis, 0x2A is not, and 0x20
        /// falls below the range.
        /// </summary>
        public static bool IsGameAxis(ushort a) {
            return a >= (ushort)GameUsage.GameUsage33 && a <= (ushort)GameUsage.GameUsage41;
        }
        /// <summary>
        /// Inclusive range 0x2A–0x36 (42–54), starting one past the axis range. 0x37, 0x39 and
        /// 0xFFFF have members but lie outside both ranges, so they return false.
        /// </summary>
        public static bool IsGameButton(ushort a) {
            return a >= (ushort)GameUsage.GameUsage42 && a <= (ushort)GameUsage.GameUsage54;
        }
        /// <summary>
        /// The range checks read GameUsage33, GameUsage41, GameUsage42 and GameUsage54, so changing
        /// those values moves the axis and button boundaries. The value 0x38 has no member.
        /// </summary>
        public enum GameUsage : ushort {
            GameUsage1 = 0x1,
            GameUsage2 = 0x2,
            GameUsage3 = 0x3,
            GameUsage32 = 0x20,
            GameUsage33 = 0x21,
            GameUsage34 = 0x22,
            GameUsage35 = 0x23,
            GameUsage36 = 0x24,
            GameUsage37 = 0x25,
            GameUsage38 = 0x26,
            GameUsage39 = 0x27,
            GameUsage40 = 0x28,
            GameUsage41 = 0x29,
            GameUsage42 = 0x2A,
            GameUsage43 = 0x2B,
            GameUsage44 = 0x2C,
            GameUsage45 = 0x2D,
            GameUsage46 = 0x2E,
            GameUsage47 = 0x2F,
            GameUsage48 = 0x30,
            GameUsage49 = 0x31,
            GameUsage50 = 0x32,
            GameUsage51 = 0x33,
            GameUsage52 = 0x34,
            GameUsage53 = 0x35,
            GameUsage54 = 0x36,
            GameUsage55 = 0x37,
            GameUsage57 = 0x39,
            GameUsage65535 = 0xFFFF,
        }
    }
}
