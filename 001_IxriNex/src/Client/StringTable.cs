using System.Runtime.InteropServices;

namespace IxriNex.Client;

[StructLayout(LayoutKind.Auto, CharSet = CharSet.Auto)]
internal partial class StringTable
{
    /// <summary>
    /// This holds the packed UTF-8 bytes of every entry. It must be assigned before the first
    /// accessor call that misses the cache. Otherwise Decode dereferences null and throws. Its
    /// length must be at least 4944 bytes. That is the offset of the last entry (4940) plus its
    /// length (4). Shorter buffers make the later entries throw when first requested.
    /// </summary>
    internal static byte[] data;
    /// <summary>
    /// Each slot holds one decoded entry, and null means the entry has not been decoded yet. The
    /// array must be assigned before any accessor runs, because every accessor reads it first. It
    /// needs at least 376 slots, one for each index from 0 to 375. A shorter array throws
    /// IndexOutOfRangeException for the higher indices. Storing a non-null value in a slot from
    /// outside makes the matching accessor return that value without reading data.
    /// </summary>
    internal static string[] cache;

    /// <summary>
    /// This decodes one entry from the shared buffer and stores it under the given index, then
    /// returns it. Callers are expected to call it only when the slot is still null. Calling it
    /// again simply decodes the same bytes and replaces the stored string.
    /// </summary>
    private static string Decode(int index, int offset, int length)
    {
        // The length is a count of UTF-8 bytes, not characters. A multi-byte character makes the
        // returned string shorter than the length given here. If a range starts or ends inside a
        // multi-byte sequence, the partial bytes decode to the replacement character U+FFFD and do
        // not throw. If offset + length runs past the end of data, GetString throws
        // ArgumentOutOfRangeException. In that case nothing is stored, so the next call tries
        // again and fails again.
        string text = System.Text.Encoding.UTF8.GetString(data, offset, length);
        // The cache is written only after decoding succeeds. A failed decode therefore leaves the
        // slot null rather than holding partial text. There is no lock. Two threads that request
        // the same unfilled entry at once may both decode it. Each writes an equal string to the
        // slot, the last write stays, and the callers may receive different string instances with
        // the same contents.
        cache[index] = text;
        return text;
    }

    /// <summary>
    /// Each accessor returns the cached text when its slot is non-null, and otherwise decodes and
    /// stores it. The cache index passed to Decode must match the slot read on the left of ??. If
    /// they differ, this accessor never finds its own value and decodes on every call. It may also
    /// overwrite another accessor's slot with the wrong text.
    /// </summary>
    public static string String0() => cache[0] ?? Decode(0, 0, 33);
    /// <summary>
    /// The entries are packed end to end with no gaps or separators. Each offset equals the
    /// previous offset plus the previous length. For example, entry 0 covers bytes 0 to 32 (offset
    /// 0, length 33), so entry 1 starts at 33. Entry 1 is 31 bytes long, so entry 2 starts at 33 +
    /// 31 = 64. Changing one entry's length means shifting the offset of every entry after it.
    /// </summary>
    public static string String1() => cache[1] ?? Decode(1, 33, 31);
    public static string String2() => cache[2] ?? Decode(2, 64, 30);
    public static string String3() => cache[3] ?? Decode(3, 94, 3);
    public static string String4() => cache[4] ?? Decode(4, 97, 3);
    public static string String5() => cache[5] ?? Decode(5, 100, 3);
    public static string String6() => cache[6] ?? Decode(6, 103, 3);
    public static string String7() => cache[7] ?? Decode(7, 106, 3);
    public static string String8() => cache[8] ?? Decode(8, 109, 4);
    public static string String9() => cache[9] ?? Decode(9, 113, 4);
    public static string String10() => cache[10] ?? Decode(10, 117, 4);
    public static string String11() => cache[11] ?? Decode(11, 121, 2);
    public static string String12() => cache[12] ?? Decode(12, 123, 1);
    public static string String13() => cache[13] ?? Decode(13, 124, 4);
    public static string String14() => cache[14] ?? Decode(14, 128, 2);
    public static string String15() => cache[15] ?? Decode(15, 130, 3);
    public static string String16() => cache[16] ?? Decode(16, 133, 4);
    public static string String17() => cache[17] ?? Decode(17, 137, 5);
    public static string String18() => cache[18] ?? Decode(18, 142, 4);
    public static string String19() => cache[19] ?? Decode(19, 146, 2);
    public static string String20() => cache[20] ?? Decode(20, 148, 15);
    public static string String21() => cache[21] ?? Decode(21, 163, 23);
    public static string String22() => cache[22] ?? Decode(22, 186, 9);
    public static string String23() => cache[23] ?? Decode(23, 195, 48);
    public static string String24() => cache[24] ?? Decode(24, 243, 37);
    public static string String25() => cache[25] ?? Decode(25, 280, 44);
    public static string String26() => cache[26] ?? Decode(26, 324, 49);
    public static string String27() => cache[27] ?? Decode(27, 373, 26);
    public static string String28() => cache[28] ?? Decode(28, 399, 14);
    public static string String29() => cache[29] ?? Decode(29, 413, 36);
    public static string String30() => cache[30] ?? Decode(30, 449, 36);
    public static string String31() => cache[31] ?? Decode(31, 485, 19);
    public static string String32() => cache[32] ?? Decode(32, 504, 4);
    public static string String33() => cache[33] ?? Decode(33, 508, 17);
    public static string String34() => cache[34] ?? Decode(34, 525, 3);
    public static string String35() => cache[35] ?? Decode(35, 528, 8);
    /// <summary>
    /// This is a one-byte entry. One byte can only hold a single character in the single-byte UTF-8
    /// range. Many of the short entries in this table have lengths of 1 to 4 bytes, so the same
    /// byte limit applies to them.
    /// </summary>
    public static string String36() => cache[36] ?? Decode(36, 536, 1);
    public static string String37() => cache[37] ?? Decode(37, 537, 21);
    public static string String38() => cache[38] ?? Decode(38, 558, 1);
    public static string String39() => cache[39] ?? Decode(39, 559, 1);
    public static string String40() => cache[40] ?? Decode(40, 560, 8);
    public static string String41() => cache[41] ?? Decode(41, 568, 5);
    public static string String42() => cache[42] ?? Decode(42, 573, 1);
    public static string String43() => cache[43] ?? Decode(43, 574, 2);
    public static string String44() => cache[44] ?? Decode(44, 576, 1);
    public static string String45() => cache[45] ?? Decode(45, 577, 6);
    public static string String46() => cache[46] ?? Decode(46, 583, 3);
    public static string String47() => cache[47] ?? Decode(47, 586, 6);
    public static string String48() => cache[48] ?? Decode(48, 592, 9);
    public static string String49() => cache[49] ?? Decode(49, 601, 16);
    public static string String50() => cache[50] ?? Decode(50, 617, 8);
    public static string String51() => cache[51] ?? Decode(51, 625, 12);
    public static string String52() => cache[52] ?? Decode(52, 637, 5);
    public static string String53() => cache[53] ?? Decode(53, 642, 9);
    public static string String54() => cache[54] ?? Decode(54, 651, 1);
    public static string String55() => cache[55] ?? Decode(55, 652, 2);
    public static string String56() => cache[56] ?? Decode(56, 654, 8);
    public static string String57() => cache[57] ?? Decode(57, 662, 5);
    /// <summary>
    /// This entry has length 0, so it decodes to an empty string. That string is not null, so it is
    /// cached like any other and later calls return it without decoding again. Its offset of 667
    /// equals the end of the entry before it (662 + 5) and the start of the entry after it. A
    /// zero-length entry takes no bytes in the buffer but still needs its own cache slot.
    /// </summary>
    public static string String58() => cache[58] ?? Decode(58, 667, 0);
    /// <summary>
    /// This entry starts at the same offset as the empty entry above it. This is consistent because
    /// the empty entry covers no bytes. The two entries still use separate cache slots, 58 and 59.
    /// </summary>
    public static string String59() => cache[59] ?? Decode(59, 667, 1);
    public static string String60() => cache[60] ?? Decode(60, 668, 5);
    public static string String61() => cache[61] ?? Decode(61, 673, 5);
    public static string String62() => cache[62] ?? Decode(62, 678, 4);
    public static string String63() => cache[63] ?? Decode(63, 682, 4);
    public static string String64() => cache[64] ?? Decode(64, 686, 4);
    public static string String65() => cache[65] ?? Decode(65, 690, 4);
    public static string String66() => cache[66] ?? Decode(66, 694, 2);
    public static string String67() => cache[67] ?? Decode(67, 696, 3);
    public static string String68() => cache[68] ?? Decode(68, 699, 3);
    public static string String69() => cache[69] ?? Decode(69, 702, 7);
    public static string String70() => cache[70] ?? Decode(70, 709, 3);
    public static string String71() => cache[71] ?? Decode(71, 712, 5);
    public static string String72() => cache[72] ?? Decode(72, 717, 11);
    public static string String73() => cache[73] ?? Decode(73, 728, 5);
    /// <summary>
    /// This is one of the longer entries, at 52 bytes starting at 733, so the next entry starts at
    /// 785. Lengths vary widely across the table, so offsets cannot be computed from an index. Each
    /// one has to come from the running total of the lengths before it.
    /// </summary>
    public static string String74() => cache[74] ?? Decode(74, 733, 52);
    public static string String75() => cache[75] ?? Decode(75, 785, 23);
    public static string String76() => cache[76] ?? Decode(76, 808, 9);
    public static string String77() => cache[77] ?? Decode(77, 817, 4);
    public static string String78() => cache[78] ?? Decode(78, 821, 11);
    public static string String79() => cache[79] ?? Decode(79, 832, 13);
    public static string String80() => cache[80] ?? Decode(80, 845, 13);
    public static string String81() => cache[81] ?? Decode(81, 858, 17);
    public static string String82() => cache[82] ?? Decode(82, 875, 18);
    public static string String83() => cache[83] ?? Decode(83, 893, 21);
    public static string String84() => cache[84] ?? Decode(84, 914, 16);
    public static string String85() => cache[85] ?? Decode(85, 930, 35);
    public static string String86() => cache[86] ?? Decode(86, 965, 1);
    public static string String87() => cache[87] ?? Decode(87, 966, 1);
    public static string String88() => cache[88] ?? Decode(88, 967, 1);
    public static string String89() => cache[89] ?? Decode(89, 968, 1);
    public static string String90() => cache[90] ?? Decode(90, 969, 17);
    public static string String91() => cache[91] ?? Decode(91, 986, 16);
    public static string String92() => cache[92] ?? Decode(92, 1002, 58);
    public static string String93() => cache[93] ?? Decode(93, 1060, 32);
    public static string String94() => cache[94] ?? Decode(94, 1092, 4);
    public static string String95() => cache[95] ?? Decode(95, 1096, 36);
    public static string String96() => cache[96] ?? Decode(96, 1132, 16);
    public static string String97() => cache[97] ?? Decode(97, 1148, 60);
    public static string String98() => cache[98] ?? Decode(98, 1208, 69);
    public static string String99() => cache[99] ?? Decode(99, 1277, 66);
    public static string String100() => cache[100] ?? Decode(100, 1343, 57);
    public static string String101() => cache[101] ?? Decode(101, 1400, 2);
    public static string String102() => cache[102] ?? Decode(102, 1402, 4);
    public static string String103() => cache[103] ?? Decode(103, 1406, 6);
    public static string String104() => cache[104] ?? Decode(104, 1412, 8);
    public static string String105() => cache[105] ?? Decode(105, 1420, 17);
    public static string String106() => cache[106] ?? Decode(106, 1437, 8);
    public static string String107() => cache[107] ?? Decode(107, 1445, 36);
    public static string String108() => cache[108] ?? Decode(108, 1481, 1);
    public static string String109() => cache[109] ?? Decode(109, 1482, 27);
    public static string String110() => cache[110] ?? Decode(110, 1509, 11);
    public static string String111() => cache[111] ?? Decode(111, 1520, 11);
    public static string String112() => cache[112] ?? Decode(112, 1531, 13);
    public static string String113() => cache[113] ?? Decode(113, 1544, 28);
    public static string String114() => cache[114] ?? Decode(114, 1572, 2);
    public static string String115() => cache[115] ?? Decode(115, 1574, 1);
    public static string String116() => cache[116] ?? Decode(116, 1575, 25);
    public static string String117() => cache[117] ?? Decode(117, 1600, 33);
    public static string String118() => cache[118] ?? Decode(118, 1633, 2);
    public static string String119() => cache[119] ?? Decode(119, 1635, 31);
    public static string String120() => cache[120] ?? Decode(120, 1666, 17);
    public static string String121() => cache[121] ?? Decode(121, 1683, 24);
    public static string String122() => cache[122] ?? Decode(122, 1707, 11);
    public static string String123() => cache[123] ?? Decode(123, 1718, 7);
    public static string String124() => cache[124] ?? Decode(124, 1725, 16);
    public static string String125() => cache[125] ?? Decode(125, 1741, 15);
    public static string String126() => cache[126] ?? Decode(126, 1756, 15);
    public static string String127() => cache[127] ?? Decode(127, 1771, 11);
    public static string String128() => cache[128] ?? Decode(128, 1782, 16);
    public static string String129() => cache[129] ?? Decode(129, 1798, 5);
    public static string String130() => cache[130] ?? Decode(130, 1803, 8);
    public static string String131() => cache[131] ?? Decode(131, 1811, 42);
    public static string String132() => cache[132] ?? Decode(132, 1853, 15);
    public static string String133() => cache[133] ?? Decode(133, 1868, 30);
    public static string String134() => cache[134] ?? Decode(134, 1898, 15);
    public static string String135() => cache[135] ?? Decode(135, 1913, 39);
    public static string String136() => cache[136] ?? Decode(136, 1952, 11);
    public static string String137() => cache[137] ?? Decode(137, 1963, 4);
    public static string String138() => cache[138] ?? Decode(138, 1967, 70);
    public static string String139() => cache[139] ?? Decode(139, 2037, 12);
    /// <summary>
    /// The offsets pass 2048 here, and nothing else changes. The buffer is addressed by a plain int
    /// offset, so there is no page or block boundary to respect when entries grow.
    /// </summary>
    public static string String140() => cache[140] ?? Decode(140, 2049, 34);
    public static string String141() => cache[141] ?? Decode(141, 2083, 5);
    public static string String142() => cache[142] ?? Decode(142, 2088, 9);
    public static string String143() => cache[143] ?? Decode(143, 2097, 14);
    public static string String144() => cache[144] ?? Decode(144, 2111, 15);
    public static string String145() => cache[145] ?? Decode(145, 2126, 28);
    public static string String146() => cache[146] ?? Decode(146, 2154, 28);
    public static string String147() => cache[147] ?? Decode(147, 2182, 24);
    public static string String148() => cache[148] ?? Decode(148, 2206, 22);
    public static string String149() => cache[149] ?? Decode(149, 2228, 11);
    public static string String150() => cache[150] ?? Decode(150, 2239, 42);
    public static string String151() => cache[151] ?? Decode(151, 2281, 24);
    public static string String152() => cache[152] ?? Decode(152, 2305, 32);
    public static string String153() => cache[153] ?? Decode(153, 2337, 11);
    public static string String154() => cache[154] ?? Decode(154, 2348, 12);
    public static string String155() => cache[155] ?? Decode(155, 2360, 13);
    public static string String156() => cache[156] ?? Decode(156, 2373, 11);
    public static string String157() => cache[157] ?? Decode(157, 2384, 10);
    public static string String158() => cache[158] ?? Decode(158, 2394, 10);
    public static string String159() => cache[159] ?? Decode(159, 2404, 23);
    public static string String160() => cache[160] ?? Decode(160, 2427, 22);
    public static string String161() => cache[161] ?? Decode(161, 2449, 6);
    public static string String162() => cache[162] ?? Decode(162, 2455, 7);
    public static string String163() => cache[163] ?? Decode(163, 2462, 19);
    public static string String164() => cache[164] ?? Decode(164, 2481, 19);
    public static string String165() => cache[165] ?? Decode(165, 2500, 10);
    public static string String166() => cache[166] ?? Decode(166, 2510, 17);
    public static string String167() => cache[167] ?? Decode(167, 2527, 19);
    public static string String168() => cache[168] ?? Decode(168, 2546, 19);
    public static string String169() => cache[169] ?? Decode(169, 2565, 24);
    public static string String170() => cache[170] ?? Decode(170, 2589, 21);
    public static string String171() => cache[171] ?? Decode(171, 2610, 9);
    public static string String172() => cache[172] ?? Decode(172, 2619, 19);
    public static string String173() => cache[173] ?? Decode(173, 2638, 15);
    public static string String174() => cache[174] ?? Decode(174, 2653, 42);
    public static string String175() => cache[175] ?? Decode(175, 2695, 18);
    public static string String176() => cache[176] ?? Decode(176, 2713, 37);
    public static string String177() => cache[177] ?? Decode(177, 2750, 3);
    public static string String178() => cache[178] ?? Decode(178, 2753, 63);
    public static string String179() => cache[179] ?? Decode(179, 2816, 6);
    public static string String180() => cache[180] ?? Decode(180, 2822, 40);
    public static string String181() => cache[181] ?? Decode(181, 2862, 8);
    public static string String182() => cache[182] ?? Decode(182, 2870, 5);
    public static string String183() => cache[183] ?? Decode(183, 2875, 7);
    public static string String184() => cache[184] ?? Decode(184, 2882, 6);
    public static string String185() => cache[185] ?? Decode(185, 2888, 6);
    public static string String186() => cache[186] ?? Decode(186, 2894, 8);
    public static string String187() => cache[187] ?? Decode(187, 2902, 3);
    public static string String188() => cache[188] ?? Decode(188, 2905, 2);
    public static string String189() => cache[189] ?? Decode(189, 2907, 9);
    public static string String190() => cache[190] ?? Decode(190, 2916, 10);
    public static string String191() => cache[191] ?? Decode(191, 2926, 4);
    public static string String192() => cache[192] ?? Decode(192, 2930, 4);
    public static string String193() => cache[193] ?? Decode(193, 2934, 4);
    public static string String194() => cache[194] ?? Decode(194, 2938, 15);
    public static string String195() => cache[195] ?? Decode(195, 2953, 2);
    public static string String196() => cache[196] ?? Decode(196, 2955, 19);
    public static string String197() => cache[197] ?? Decode(197, 2974, 3);
    public static string String198() => cache[198] ?? Decode(198, 2977, 4);
    public static string String199() => cache[199] ?? Decode(199, 2981, 3);
    public static string String200() => cache[200] ?? Decode(200, 2984, 3);
    public static string String201() => cache[201] ?? Decode(201, 2987, 3);
    public static string String202() => cache[202] ?? Decode(202, 2990, 3);
    public static string String203() => cache[203] ?? Decode(203, 2993, 3);
    public static string String204() => cache[204] ?? Decode(204, 2996, 3);
    public static string String205() => cache[205] ?? Decode(205, 2999, 3);
    public static string String206() => cache[206] ?? Decode(206, 3002, 3);
    public static string String207() => cache[207] ?? Decode(207, 3005, 3);
    public static string String208() => cache[208] ?? Decode(208, 3008, 2);
    public static string String209() => cache[209] ?? Decode(209, 3010, 7);
    public static string String210() => cache[210] ?? Decode(210, 3017, 4);
    public static string String211() => cache[211] ?? Decode(211, 3021, 3);
    public static string String212() => cache[212] ?? Decode(212, 3024, 2);
    public static string String213() => cache[213] ?? Decode(213, 3026, 2);
    public static string String214() => cache[214] ?? Decode(214, 3028, 5);
    public static string String215() => cache[215] ?? Decode(215, 3033, 3);
    public static string String216() => cache[216] ?? Decode(216, 3036, 4);
    public static string String217() => cache[217] ?? Decode(217, 3040, 5);
    public static string String218() => cache[218] ?? Decode(218, 3045, 5);
    public static string String219() => cache[219] ?? Decode(219, 3050, 3);
    public static string String220() => cache[220] ?? Decode(220, 3053, 3);
    public static string String221() => cache[221] ?? Decode(221, 3056, 3);
    public static string String222() => cache[222] ?? Decode(222, 3059, 3);
    public static string String223() => cache[223] ?? Decode(223, 3062, 4);
    public static string String224() => cache[224] ?? Decode(224, 3066, 4);
    public static string String225() => cache[225] ?? Decode(225, 3070, 5);
    public static string String226() => cache[226] ?? Decode(226, 3075, 4);
    public static string String227() => cache[227] ?? Decode(227, 3079, 3);
    public static string String228() => cache[228] ?? Decode(228, 3082, 2);
    public static string String229() => cache[229] ?? Decode(229, 3084, 2);
    public static string String230() => cache[230] ?? Decode(230, 3086, 2);
    public static string String231() => cache[231] ?? Decode(231, 3088, 2);
    public static string String232() => cache[232] ?? Decode(232, 3090, 2);
    public static string String233() => cache[233] ?? Decode(233, 3092, 2);
    public static string String234() => cache[234] ?? Decode(234, 3094, 2);
    public static string String235() => cache[235] ?? Decode(235, 3096, 2);
    public static string String236() => cache[236] ?? Decode(236, 3098, 2);
    public static string String237() => cache[237] ?? Decode(237, 3100, 1);
    public static string String238() => cache[238] ?? Decode(238, 3101, 20);
    public static string String239() => cache[239] ?? Decode(239, 3121, 15);
    public static string String240() => cache[240] ?? Decode(240, 3136, 3);
    public static string String241() => cache[241] ?? Decode(241, 3139, 1);
    public static string String242() => cache[242] ?? Decode(242, 3140, 14);
    public static string String243() => cache[243] ?? Decode(243, 3154, 8);
    public static string String244() => cache[244] ?? Decode(244, 3162, 28);
    public static string String245() => cache[245] ?? Decode(245, 3190, 29);
    public static string String246() => cache[246] ?? Decode(246, 3219, 12);
    public static string String247() => cache[247] ?? Decode(247, 3231, 2);
    public static string String248() => cache[248] ?? Decode(248, 3233, 9);
    public static string String249() => cache[249] ?? Decode(249, 3242, 1);
    public static string String250() => cache[250] ?? Decode(250, 3243, 19);
    public static string String251() => cache[251] ?? Decode(251, 3262, 18);
    public static string String252() => cache[252] ?? Decode(252, 3280, 4);
    public static string String253() => cache[253] ?? Decode(253, 3284, 19);
    /// <summary>
    /// This begins a run of 4-byte entries spaced 4 apart, from 3609 to 3669. Each one still gets
    /// its own slot and offset. Inserting a new entry inside the run means moving every later
    /// offset by the inserted length.
    /// </summary>
    public static string String254() => cache[254] ?? Decode(254, 3303, 55);
    public static string String255() => cache[255] ?? Decode(255, 3358, 13);
    public static string String256() => cache[256] ?? Decode(256, 3371, 5);
    public static string String257() => cache[257] ?? Decode(257, 3376, 26);
    public static string String258() => cache[258] ?? Decode(258, 3402, 5);
    public static string String259() => cache[259] ?? Decode(259, 3407, 6);
    public static string String260() => cache[260] ?? Decode(260, 3413, 26);
    public static string String261() => cache[261] ?? Decode(261, 3439, 9);
    public static string String262() => cache[262] ?? Decode(262, 3448, 5);
    public static string String263() => cache[263] ?? Decode(263, 3453, 4);
    public static string String264() => cache[264] ?? Decode(264, 3457, 4);
    public static string String265() => cache[265] ?? Decode(265, 3461, 3);
    public static string String266() => cache[266] ?? Decode(266, 3464, 16);
    public static string String267() => cache[267] ?? Decode(267, 3480, 10);
    public static string String268() => cache[268] ?? Decode(268, 3490, 5);
    public static string String269() => cache[269] ?? Decode(269, 3495, 7);
    public static string String270() => cache[270] ?? Decode(270, 3502, 7);
    public static string String271() => cache[271] ?? Decode(271, 3509, 16);
    public static string String272() => cache[272] ?? Decode(272, 3525, 17);
    public static string String273() => cache[273] ?? Decode(273, 3542, 10);
    public static string String274() => cache[274] ?? Decode(274, 3552, 41);
    public static string String275() => cache[275] ?? Decode(275, 3593, 16);
    public static string String276() => cache[276] ?? Decode(276, 3609, 4);
    public static string String277() => cache[277] ?? Decode(277, 3613, 4);
    public static string String278() => cache[278] ?? Decode(278, 3617, 4);
    public static string String279() => cache[279] ?? Decode(279, 3621, 4);
    public static string String280() => cache[280] ?? Decode(280, 3625, 4);
    public static string String281() => cache[281] ?? Decode(281, 3629, 4);
    public static string String282() => cache[282] ?? Decode(282, 3633, 4);
    public static string String283() => cache[283] ?? Decode(283, 3637, 4);
    public static string String284() => cache[284] ?? Decode(284, 3641, 4);
    public static string String285() => cache[285] ?? Decode(285, 3645, 4);
    public static string String286() => cache[286] ?? Decode(286, 3649, 4);
    public static string String287() => cache[287] ?? Decode(287, 3653, 4);
    public static string String288() => cache[288] ?? Decode(288, 3657, 4);
    public static string String289() => cache[289] ?? Decode(289, 3661, 4);
    public static string String290() => cache[290] ?? Decode(290, 3665, 4);
    public static string String291() => cache[291] ?? Decode(291, 3669, 4);
    public static string String292() => cache[292] ?? Decode(292, 3673, 5);
    public static string String293() => cache[293] ?? Decode(293, 3678, 5);
    public static string String294() => cache[294] ?? Decode(294, 3683, 4);
    public static string String295() => cache[295] ?? Decode(295, 3687, 4);
    public static string String296() => cache[296] ?? Decode(296, 3691, 4);
    public static string String297() => cache[297] ?? Decode(297, 3695, 4);
    public static string String298() => cache[298] ?? Decode(298, 3699, 21);
    public static string String299() => cache[299] ?? Decode(299, 3720, 2);
    /// <summary>
    /// This begins a run of 2-byte entries spaced 2 apart, from 3722 to 3752, followed by two
    /// 3-byte entries at 3754 and 3757. As with the other runs, the offset of each entry must equal
    /// the end of the one before it.
    /// </summary>
    public static string String300() => cache[300] ?? Decode(300, 3722, 2);
    public static string String301() => cache[301] ?? Decode(301, 3724, 2);
    public static string String302() => cache[302] ?? Decode(302, 3726, 2);
    public static string String303() => cache[303] ?? Decode(303, 3728, 2);
    public static string String304() => cache[304] ?? Decode(304, 3730, 2);
    public static string String305() => cache[305] ?? Decode(305, 3732, 2);
    public static string String306() => cache[306] ?? Decode(306, 3734, 2);
    public static string String307() => cache[307] ?? Decode(307, 3736, 2);
    public static string String308() => cache[308] ?? Decode(308, 3738, 2);
    public static string String309() => cache[309] ?? Decode(309, 3740, 2);
    public static string String310() => cache[310] ?? Decode(310, 3742, 2);
    public static string String311() => cache[311] ?? Decode(311, 3744, 2);
    public static string String312() => cache[312] ?? Decode(312, 3746, 2);
    public static string String313() => cache[313] ?? Decode(313, 3748, 2);
    public static string String314() => cache[314] ?? Decode(314, 3750, 2);
    public static string String315() => cache[315] ?? Decode(315, 3752, 2);
    public static string String316() => cache[316] ?? Decode(316, 3754, 3);
    public static string String317() => cache[317] ?? Decode(317, 3757, 3);
    public static string String318() => cache[318] ?? Decode(318, 3760, 1);
    public static string String319() => cache[319] ?? Decode(319, 3761, 20);
    public static string String320() => cache[320] ?? Decode(320, 3781, 22);
    public static string String321() => cache[321] ?? Decode(321, 3803, 23);
    public static string String322() => cache[322] ?? Decode(322, 3826, 23);
    public static string String323() => cache[323] ?? Decode(323, 3849, 36);
    public static string String324() => cache[324] ?? Decode(324, 3885, 49);
    public static string String325() => cache[325] ?? Decode(325, 3934, 41);
    public static string String326() => cache[326] ?? Decode(326, 3975, 40);
    public static string String327() => cache[327] ?? Decode(327, 4015, 41);
    public static string String328() => cache[328] ?? Decode(328, 4056, 41);
    public static string String329() => cache[329] ?? Decode(329, 4097, 42);
    public static string String330() => cache[330] ?? Decode(330, 4139, 38);
    public static string String331() => cache[331] ?? Decode(331, 4177, 27);
    public static string String332() => cache[332] ?? Decode(332, 4204, 41);
    public static string String333() => cache[333] ?? Decode(333, 4245, 56);
    public static string String334() => cache[334] ?? Decode(334, 4301, 28);
    public static string String335() => cache[335] ?? Decode(335, 4329, 25);
    public static string String336() => cache[336] ?? Decode(336, 4354, 46);
    public static string String337() => cache[337] ?? Decode(337, 4400, 37);
    public static string String338() => cache[338] ?? Decode(338, 4437, 2);
    public static string String339() => cache[339] ?? Decode(339, 4439, 2);
    public static string String340() => cache[340] ?? Decode(340, 4441, 7);
    public static string String341() => cache[341] ?? Decode(341, 4448, 9);
    public static string String342() => cache[342] ?? Decode(342, 4457, 9);
    public static string String343() => cache[343] ?? Decode(343, 4466, 8);
    public static string String344() => cache[344] ?? Decode(344, 4474, 5);
    public static string String345() => cache[345] ?? Decode(345, 4479, 2);
    public static string String346() => cache[346] ?? Decode(346, 4481, 20);
    public static string String347() => cache[347] ?? Decode(347, 4501, 36);
    public static string String348() => cache[348] ?? Decode(348, 4537, 10);
    public static string String349() => cache[349] ?? Decode(349, 4547, 18);
    public static string String350() => cache[350] ?? Decode(350, 4565, 40);
    public static string String351() => cache[351] ?? Decode(351, 4605, 9);
    public static string String352() => cache[352] ?? Decode(352, 4614, 37);
    public static string String353() => cache[353] ?? Decode(353, 4651, 3);
    public static string String354() => cache[354] ?? Decode(354, 4654, 19);
    public static string String355() => cache[355] ?? Decode(355, 4673, 16);
    public static string String356() => cache[356] ?? Decode(356, 4689, 36);
    public static string String357() => cache[357] ?? Decode(357, 4725, 5);
    public static string String358() => cache[358] ?? Decode(358, 4730, 34);
    public static string String359() => cache[359] ?? Decode(359, 4764, 36);
    public static string String360() => cache[360] ?? Decode(360, 4800, 32);
    public static string String361() => cache[361] ?? Decode(361, 4832, 4);
    public static string String362() => cache[362] ?? Decode(362, 4836, 4);
    public static string String363() => cache[363] ?? Decode(363, 4840, 4);
    public static string String364() => cache[364] ?? Decode(364, 4844, 4);
    public static string String365() => cache[365] ?? Decode(365, 4848, 3);
    public static string String366() => cache[366] ?? Decode(366, 4851, 3);
    public static string String367() => cache[367] ?? Decode(367, 4854, 2);
    public static string String368() => cache[368] ?? Decode(368, 4856, 3);
    public static string String369() => cache[369] ?? Decode(369, 4859, 2);
    public static string String370() => cache[370] ?? Decode(370, 4861, 20);
    public static string String371() => cache[371] ?? Decode(371, 4881, 2);
    public static string String372() => cache[372] ?? Decode(372, 4883, 19);
    public static string String373() => cache[373] ?? Decode(373, 4902, 17);
    public static string String374() => cache[374] ?? Decode(374, 4919, 21);
    /// <summary>
    /// This is the last entry, covering bytes 4940 to 4943. Its index of 375 sets the minimum cache
    /// size at 376. Its end of 4944 sets the minimum size of data. Adding an entry after it means
    /// enlarging both arrays to match.
    /// </summary>
    public static string String375() => cache[375] ?? Decode(375, 4940, 4);
}
