/*
 * Defines the numeric codes a controller's hardware is described by: a bit set of fitted
 * accessories, a revision letter, a platform identity with display names, and a separate uint list
 * of platform options. The accessory enum is the only one meant to be combined; the others hold
 * one value each. HardwarePlatForm and HardwarePlatformOption share numbers for their first
 * seventeen platforms but are distinct types, so moving a value between them by cast keeps the
 * number, not the name.
 */
using System;

namespace RenviRio.Protocol
{
	/// <summary>
	/// Each member is a single bit, so accessories combine with bitwise OR, e.g. Bluetooth | Wifi
	/// is 0x06, and are tested with HasFlag or a mask.
	/// </summary>
	[Flags]
    public enum HardwareAccssories
    {
        /// <summary>
        /// None is the empty set and the enum's default; it is zero, so HasFlag(None) is true for
        /// every value.
        /// </summary>
        None = 0x00,
        /// <summary>
        /// Named accessories take the lowest five bits, 0x01 to 0x10.
        /// </summary>
        PowerLineCommunication = 0x01,
        Bluetooth = 0x02,
        Wifi = 0x04,
        Nand = 0x08,
        RtcBattery = 0x10, 
        /// <summary>
        /// Reserved members are numbered from one by bit position, so Reserved6 is the sixth bit,
        /// 0x20; they keep the remaining bits named until they are given a use.
        /// </summary>
        Reserved6 = 0x20,
        Reserved7 = 0x40, 
        Reserved8 = 0x80,
        Reserved9 = 0x100,
        Reserved10 = 0x200,   
        Reserved11 = 0x400,
        Reserved12 = 0x800, 
        Reserved13 = 0x1000, 
        Reserved14 = 0x2000, 
        Reserved15 = 0x4000, 
        Reserved16 = 0x8000, 
        Reserved17 = 0x10000, 
        Reserved18 = 0x20000, 
        Reserved19 = 0x40000, 
        Reserved20 = 0x80000, 
        Reserved21 = 0x100000, 
        Reserved22 = 0x200000, 
        Reserved23 = 0x400000, 
        /// <summary>
        /// The highest bit used is 0x800000, so every combination fits in the low 24 bits.
        /// </summary>
        Reserved24 = 0x800000
    }

    /// <summary>
    /// Hardware revision of the controller
    /// </summary>
    public enum HardwareRevision
    {
        /// <summary>
        /// Each letter's value is its offset from A, e.g. D is 3 and Z is 25.
        /// </summary>
        A = 0,
        B = 1,
        C = 2,
        D = 3,
        E = 4,
        F = 5,
        G = 6,
        H = 7,
        I = 8,
        J = 9,
        K = 10,
        L = 11,
        M = 12,
        N = 13,
        O = 14,
        P = 15,
        Q = 16,
        R = 17,
        S = 18,
        T = 19,
        U = 20,
        V = 21,
        W = 22,
        X = 23,
        Y = 24,
        Z = 25,

        /// <summary>
        /// Unknown is 0xFF, 255, the largest value a single byte holds and far above Z, so it
        /// cannot clash with a letter.
        /// </summary>
        Unknown = 0xFF
    }

    /// <summary>
    /// Different platforms, critical for software operation
    /// </summary>
    public enum HardwarePlatForm
    {
        /// <summary>
        /// The Description attribute supplies the display text, read through System.ComponentModel
        /// or reflection; it can differ from the member name, as in "Test Jig" or "Falcon+".
        /// </summary>
        [System.ComponentModel.Description("Unknown")]
        Unknown = 0,
        [System.ComponentModel.Description("Falcon")]
        Falcon = 1,
        [System.ComponentModel.Description("Oriole")]
        Oriole = 2,
        [System.ComponentModel.Description("Merlin")]
        Merlin = 3,
        [System.ComponentModel.Description("Test Jig")]
        TestJig = 4,
        [System.ComponentModel.Description("Mux Board")]
        MuxBoard = 5,
        [System.ComponentModel.Description("Thrasher")]
        Thrasher = 6,
        [System.ComponentModel.Description("Robin")]
        Robin = 7, 
        [System.ComponentModel.Description("Zephyr Display")]
        ZephyrDisplay = 8,
        [System.ComponentModel.Description("Zephyr Controller")]
        ZephyrController = 9,
        [System.ComponentModel.Description("Row Controller")]
        RowController = 10,
        [System.ComponentModel.Description("Gopher Controller")]
        GopherController = 11,
        [System.ComponentModel.Description("Hummingbird")]
        Hummingbird = 12,
        [System.ComponentModel.Description("Eagle")]
        Eagle = 13,
        [System.ComponentModel.Description("Cattle Tracker")]
        CattleTracker = 14,
        [System.ComponentModel.Description("RFID")]
        RFID = 15,
        [System.ComponentModel.Description("Hawk")]
        Hawk = 16,
        [System.ComponentModel.Description("Falcon+")]
        FalconPlus = 17,
        [System.ComponentModel.Description("Oriole+")]
        OriolePlus = 18,
        [System.ComponentModel.Description("Thrasher+")]
        ThrasherPlus = 19,
        /// <summary>
        /// From 20 to 119 the members are numbered placeholders whose description is just the
        /// number, so each id still shows as something readable.
        /// </summary>
        [System.ComponentModel.Description("20")]
		ID_20 = 20,
        [System.ComponentModel.Description("21")]
        ID_21 = 21,
        [System.ComponentModel.Description("22")]
        ID_22 = 22,
		[System.ComponentModel.Description("23")]
		ID_23 = 23,
		[System.ComponentModel.Description("24")]
		ID_24 = 24,
		[System.ComponentModel.Description("25")]
		ID_25 = 25,
		[System.ComponentModel.Description("26")]
		ID_26 = 26,
		[System.ComponentModel.Description("27")]
		ID_27 = 27,
		[System.ComponentModel.Description("28")]
		ID_28 = 28,
		[System.ComponentModel.Description("29")]
		ID_29 = 29,
		[System.ComponentModel.Description("30")]
		ID_30 = 30,
		[System.ComponentModel.Description("31")]
		ID_31 = 31,
		[System.ComponentModel.Description("32")]
		ID_32 = 32,
		[System.ComponentModel.Description("33")]
		ID_33 = 33,
		[System.ComponentModel.Description("34")]
		ID_34 = 34,
		[System.ComponentModel.Description("35")]
		ID_35 = 35,
		[System.ComponentModel.Description("36")]
		ID_36 = 36,
		[System.ComponentModel.Description("37")]
		ID_37 = 37,
		[System.ComponentModel.Description("38")]
		ID_38 = 38,
		[System.ComponentModel.Description("39")]
		ID_39 = 39,
		[System.ComponentModel.Description("40")]
		ID_40 = 40, 
		[System.ComponentModel.Description("41")]
		ID_41 = 41,
		[System.ComponentModel.Description("42")]
		ID_42 = 42,
		[System.ComponentModel.Description("43")]
		ID_43 = 43,
		[System.ComponentModel.Description("44")]
		ID_44 = 44,
		[System.ComponentModel.Description("45")]
		ID_45 = 45,
		[System.ComponentModel.Description("46")]
		ID_46 = 46,
		[System.ComponentModel.Description("47")]
		ID_47 = 47,
		[System.ComponentModel.Description("48")]
		ID_48 = 48,
		[System.ComponentModel.Description("49")]
		ID_49 = 49,
		[System.ComponentModel.Description("50")]
		ID_50 = 50,
		[System.ComponentModel.Description("51")]
		ID_51 = 51,
		[System.ComponentModel.Description("52")]
		ID_52 = 52,
		[System.ComponentModel.Description("53")]
		ID_53 = 53,
		[System.ComponentModel.Description("54")]
		ID_54 = 54,
		[System.ComponentModel.Description("55")]
		ID_55 = 55,
		[System.ComponentModel.Description("56")]
		ID_56 = 56,
		[System.ComponentModel.Description("57")]
		ID_57 = 57,
		[System.ComponentModel.Description("58")]
		ID_58 = 58,
		[System.ComponentModel.Description("59")]
		ID_59 = 59,
		[System.ComponentModel.Description("60")]
		ID_60 = 60,
		[System.ComponentModel.Description("61")]
		ID_61 = 61,
		[System.ComponentModel.Description("62")]
		ID_62 = 62,
		[System.ComponentModel.Description("63")]
		ID_63 = 63,
		[System.ComponentModel.Description("64")]
		ID_64 = 64,
		[System.ComponentModel.Description("65")]
		ID_65 = 65,
		[System.ComponentModel.Description("66")]
		ID_66 = 66,
		[System.ComponentModel.Description("67")]
		ID_67 = 67,
		[System.ComponentModel.Description("68")]
		ID_68 = 68,
		[System.ComponentModel.Description("69")]
		ID_69 = 69,
		[System.ComponentModel.Description("70")]
		ID_70 = 70, 
		[System.ComponentModel.Description("71")]
		ID_71 = 71,
		[System.ComponentModel.Description("72")]
		ID_72 = 72,
		[System.ComponentModel.Description("73")]
		ID_73 = 73,
		[System.ComponentModel.Description("74")]
		ID_74 = 74,
		[System.ComponentModel.Description("75")]
		ID_75 = 75,
		[System.ComponentModel.Description("76")]
		ID_76 = 76,
		[System.ComponentModel.Description("77")]
		ID_77 = 77,
		[System.ComponentModel.Description("78")]
		ID_78 = 78,
		[System.ComponentModel.Description("79")]
		ID_79 = 79,
		[System.ComponentModel.Description("80")]
		ID_80 = 80,
		[System.ComponentModel.Description("81")]
		ID_81 = 81,
		[System.ComponentModel.Description("82")]
		ID_82 = 82,
		[System.ComponentModel.Description("83")]
		ID_83 = 83,
		[System.ComponentModel.Description("84")]
		ID_84 = 84,
		[System.ComponentModel.Description("85")]
		ID_85 = 85,
		[System.ComponentModel.Description("86")]
		ID_86 = 86,
		[System.ComponentModel.Description("87")]
		ID_87 = 87,
		[System.ComponentModel.Description("88")]
		ID_88 = 88,
		[System.ComponentModel.Description("89")]
		ID_89 = 89,
		[System.ComponentModel.Description("90")]
		ID_90 = 90, 
		[System.ComponentModel.Description("91")]
		ID_91 = 91,
		[System.ComponentModel.Description("92")]
		ID_92 = 92,
		[System.ComponentModel.Description("93")]
		ID_93 = 93,
		[System.ComponentModel.Description("94")]
		ID_94 = 94,
		[System.ComponentModel.Description("95")]
		ID_95 = 95,
		[System.ComponentModel.Description("96")]
		ID_96 = 96,
		[System.ComponentModel.Description("97")]
		ID_97 = 97,
		[System.ComponentModel.Description("98")]
		ID_98 = 98,
		[System.ComponentModel.Description("99")]
		ID_99 = 99,
		[System.ComponentModel.Description("100")]
		ID_100 = 100,
		[System.ComponentModel.Description("101")]
		ID_101 = 101,
		[System.ComponentModel.Description("102")]
		ID_102 = 102,
		[System.ComponentModel.Description("103")]
		ID_103 = 103,
		[System.ComponentModel.Description("104")]
		ID_104 = 104,
		[System.ComponentModel.Description("105")]
		ID_105 = 105,
		[System.ComponentModel.Description("106")]
		ID_106 = 106,
		[System.ComponentModel.Description("107")]
		ID_107 = 107,
		[System.ComponentModel.Description("108")]
		ID_108 = 108,
		[System.ComponentModel.Description("109")]
		ID_109 = 109,
		[System.ComponentModel.Description("110")]
		ID_110 = 110, 
		[System.ComponentModel.Description("111")]
		ID_111 = 111,
		[System.ComponentModel.Description("112")]
		ID_112 = 112,
		[System.ComponentModel.Description("113")]
		ID_113 = 113,
		[System.ComponentModel.Description("114")]
		ID_114 = 114,
		[System.ComponentModel.Description("115")]
		ID_115 = 115,
		[System.ComponentModel.Description("116")]
		ID_116 = 116,
		[System.ComponentModel.Description("117")]
		ID_117 = 117,
		[System.ComponentModel.Description("118")]
		ID_118 = 118,
		[System.ComponentModel.Description("119")]
		ID_119 = 119,

        /// <summary>
        /// Undefined is 0x7FFFFFFF, int.MaxValue, the largest value the enum's int type holds, well
        /// clear of the numbered range.
        /// </summary>
        [System.ComponentModel.Description("Undefined")]
        Undefined = 0x7FFFFFFF
    }

    /// <summary>
    /// The underlying type is uint because 0xFFFFFFFF, used for Undefined, does not fit in an int.
    /// </summary>
    public enum HardwarePlatformOption : uint
    {
        /// <summary>
        /// There is no zero member, so default(HardwarePlatformOption) is 0, which is not a named
        /// value. Values 0x01 to 0x11 equal the numbers of the matching names in HardwarePlatForm,
        /// Falcon = 1 through FalconPlus = 17.
        /// </summary>
        FalconController = 0x01,
        OrioleController = 0x02,
        MerlinLoadCellInterfaceModule = 0x03,
        TestJig = 0x04,
        MuxBoard = 0x05,
        Thrasher = 0x06,
        Robin = 0x07,
        ZephyrDisplay = 0x08,
        ZephyrController = 0x09,
        RowController = 0x0A,
        Gopher = 0x0B,
        Hummingbird = 0x0C,
        Eagle = 0x0D,
        CattleTracker = 0x0E,
        RFID = 0x0F,
        Hawk = 0x10,
        Falcon_Plus = 0x11,

        /// <summary>
        /// At 0x12 this enum has ID_18, where HardwarePlatForm has OriolePlus for 18.
        /// </summary>
        ID_18 = 0x12,

        /// <summary>
        /// Undefined is 0xFFFFFFFF, uint.MaxValue; it does not equal HardwarePlatForm.Undefined,
        /// 0x7FFFFFFF, so a cast between the two does not carry Undefined over.
        /// </summary>
        Undefined = 0xFFFFFFFF
    }
}
