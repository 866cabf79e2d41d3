/*
 * Maps slots 2156 through 2483 of the shared hag table to one static string accessor each, 328 in
 * all, named in running order from kfi to krx. Each accessor reads its own slot of hag and returns
 * that value when it is not null. When the slot is null, it calls hah with three numbers instead:
 * the same slot index, a start and a length. In this range the (start, length) pairs sit end to
 * end with no gaps or overlaps, covering 106126 up to 113922, which is 7796 units. This is one
 * part of the partial class uc, and hag and hah are shared with its other parts.
 */
#nullable enable
namespace d;

internal partial class uc
{
    /// <summary>
    /// The first slot shows the pattern. hag[2156] is returned as it is if it holds a value;
    /// otherwise hah(2156, 106126, 46) runs, which covers 106126 up to 106172. The next accessor
    /// starts exactly at 106172. The first argument to hah always repeats the hag index, so when
    /// copying a line, change both numbers together.
    /// </summary>
    public static string kfi() => uc.hag[2156] ?? uc.hah(2156, 106126, 46);

    /// <summary>
    /// Each start equals the previous start plus the previous length: 106126 + 46 = 106172 here,
    /// and 106172 + 14 = 106186 for the next line. If any one length changes, every later start
    /// must shift by the same amount, or neighbouring ranges will overlap or leave a gap.
    /// </summary>
    public static string kfj() => uc.hag[2157] ?? uc.hah(2157, 106172, 14);

    /// <summary>
    /// A six-unit range, 106186 up to 106192. The ?? test runs on every call, so while hag[2158]
    /// stays null, hah is called again on each use.
    /// </summary>
    public static string kfk() => uc.hag[2158] ?? uc.hah(2158, 106186, 6);

    public static string kfl() => uc.hag[2159] ?? uc.hah(2159, 106192, 11);

    public static string kfm() => uc.hag[2160] ?? uc.hah(2160, 106203, 11);

    public static string kfn() => uc.hag[2161] ?? uc.hah(2161, 106214, 5);

    public static string kfo() => uc.hag[2162] ?? uc.hah(2162, 106219, 14);

    public static string kfp() => uc.hag[2163] ?? uc.hah(2163, 106233, 14);

    public static string kfq() => uc.hag[2164] ?? uc.hah(2164, 106247, 16);

    public static string kfr() => uc.hag[2165] ?? uc.hah(2165, 106263, 15);

    public static string kfs() => uc.hag[2166] ?? uc.hah(2166, 106278, 26);

    public static string kft() => uc.hag[2167] ?? uc.hah(2167, 106304, 16);

    public static string kfu() => uc.hag[2168] ?? uc.hah(2168, 106320, 24);

    public static string kfv() => uc.hag[2169] ?? uc.hah(2169, 106344, 28);

    public static string kfw() => uc.hag[2170] ?? uc.hah(2170, 106372, 19);

    public static string kfx() => uc.hag[2171] ?? uc.hah(2171, 106391, 18);

    public static string kfy() => uc.hag[2172] ?? uc.hah(2172, 106409, 11);

    /// <summary>
    /// The names roll over here the same way the slots advance: kfz holds slot 2173 and the next
    /// accessor, kga, holds 2174. One slot number and one name step go with each line.
    /// </summary>
    public static string kfz() => uc.hag[2173] ?? uc.hah(2173, 106420, 16);

    public static string kga() => uc.hag[2174] ?? uc.hah(2174, 106436, 28);

    public static string kgb() => uc.hag[2175] ?? uc.hah(2175, 106464, 12);

    public static string kgc() => uc.hag[2176] ?? uc.hah(2176, 106476, 16);

    public static string kgd() => uc.hag[2177] ?? uc.hah(2177, 106492, 15);

    public static string kge() => uc.hag[2178] ?? uc.hah(2178, 106507, 26);

    public static string kgf() => uc.hag[2179] ?? uc.hah(2179, 106533, 28);

    public static string kgg() => uc.hag[2180] ?? uc.hah(2180, 106561, 23);

    public static string kgh() => uc.hag[2181] ?? uc.hah(2181, 106584, 13);

    public static string kgi() => uc.hag[2182] ?? uc.hah(2182, 106597, 20);

    public static string kgj() => uc.hag[2183] ?? uc.hah(2183, 106617, 11);

    public static string kgk() => uc.hag[2184] ?? uc.hah(2184, 106628, 22);

    public static string kgl() => uc.hag[2185] ?? uc.hah(2185, 106650, 20);

    public static string kgm() => uc.hag[2186] ?? uc.hah(2186, 106670, 16);

    public static string kgn() => uc.hag[2187] ?? uc.hah(2187, 106686, 21);

    public static string kgo() => uc.hag[2188] ?? uc.hah(2188, 106707, 19);

    public static string kgp() => uc.hag[2189] ?? uc.hah(2189, 106726, 18);

    /// <summary>
    /// At 36 units, this range, 106744 up to 106780, is one of the longer ones in the early part of
    /// this file. The slots around it run from 6 to 28 units.
    /// </summary>
    public static string kgq() => uc.hag[2190] ?? uc.hah(2190, 106744, 36);

    public static string kgr() => uc.hag[2191] ?? uc.hah(2191, 106780, 13);

    public static string kgs() => uc.hag[2192] ?? uc.hah(2192, 106793, 20);

    public static string kgt() => uc.hag[2193] ?? uc.hah(2193, 106813, 6);

    public static string kgu() => uc.hag[2194] ?? uc.hah(2194, 106819, 16);

    public static string kgv() => uc.hag[2195] ?? uc.hah(2195, 106835, 22);

    public static string kgw() => uc.hag[2196] ?? uc.hah(2196, 106857, 8);

    /// <summary>
    /// This is the first of three 39-unit ranges in a row, for slots 2197 to 2199. They run 106865,
    /// 106904, 106943 and end at 106982, since 3 × 39 = 117 and 106865 + 117 = 106982.
    /// </summary>
    public static string kgx() => uc.hag[2197] ?? uc.hah(2197, 106865, 39);

    public static string kgy() => uc.hag[2198] ?? uc.hah(2198, 106904, 39);

    public static string kgz() => uc.hag[2199] ?? uc.hah(2199, 106943, 39);

    public static string kha() => uc.hag[2200] ?? uc.hah(2200, 106982, 33);

    public static string khb() => uc.hag[2201] ?? uc.hah(2201, 107015, 27);

    public static string khc() => uc.hag[2202] ?? uc.hah(2202, 107042, 35);

    /// <summary>
    /// A 52-unit range, 107077 up to 107129. The line still follows the same single-expression form
    /// as the short ones; length changes nothing about how the slot is read.
    /// </summary>
    public static string khd() => uc.hag[2203] ?? uc.hah(2203, 107077, 52);

    public static string khe() => uc.hag[2204] ?? uc.hah(2204, 107129, 25);

    public static string khf() => uc.hag[2205] ?? uc.hah(2205, 107154, 28);

    public static string khg() => uc.hag[2206] ?? uc.hah(2206, 107182, 20);

    public static string khh() => uc.hag[2207] ?? uc.hah(2207, 107202, 28);

    public static string khi() => uc.hag[2208] ?? uc.hah(2208, 107230, 12);

    public static string khj() => uc.hag[2209] ?? uc.hah(2209, 107242, 10);

    public static string khk() => uc.hag[2210] ?? uc.hah(2210, 107252, 12);

    public static string khl() => uc.hag[2211] ?? uc.hah(2211, 107264, 15);

    public static string khm() => uc.hag[2212] ?? uc.hah(2212, 107279, 20);

    public static string khn() => uc.hag[2213] ?? uc.hah(2213, 107299, 13);

    public static string kho() => uc.hag[2214] ?? uc.hah(2214, 107312, 16);

    public static string khp() => uc.hag[2215] ?? uc.hah(2215, 107328, 29);

    public static string khq() => uc.hag[2216] ?? uc.hah(2216, 107357, 44);

    public static string khr() => uc.hag[2217] ?? uc.hah(2217, 107401, 18);

    /// <summary>
    /// An 85-unit range at 107419. Added up: 107419 + 85 = 107504, which is where kht begins on the
    /// next line.
    /// </summary>
    public static string khs() => uc.hag[2218] ?? uc.hah(2218, 107419, 85);

    public static string kht() => uc.hag[2219] ?? uc.hah(2219, 107504, 33);

    public static string khu() => uc.hag[2220] ?? uc.hah(2220, 107537, 57);

    /// <summary>
    /// This 99-unit range, 107594 up to 107693, comes just before one of only 7 units. Length
    /// values in this file run from 2 to 203 with no pattern from one slot to the next.
    /// </summary>
    public static string khv() => uc.hag[2221] ?? uc.hah(2221, 107594, 99);

    public static string khw() => uc.hag[2222] ?? uc.hah(2222, 107693, 45);

    public static string khx() => uc.hag[2223] ?? uc.hah(2223, 107738, 7);

    /// <summary>
    /// At 110 units, from 107745 up to 107855, this is the longest range so far in the file. Longer
    /// ones come later, at slots 2261, 2337, 2371 and 2473.
    /// </summary>
    public static string khy() => uc.hag[2224] ?? uc.hah(2224, 107745, 110);

    public static string khz() => uc.hag[2225] ?? uc.hah(2225, 107855, 56);

    public static string kia() => uc.hag[2226] ?? uc.hah(2226, 107911, 16);

    public static string kib() => uc.hag[2227] ?? uc.hah(2227, 107927, 8);

    public static string kic() => uc.hag[2228] ?? uc.hah(2228, 107935, 8);

    public static string kid() => uc.hag[2229] ?? uc.hah(2229, 107943, 18);

    public static string kie() => uc.hag[2230] ?? uc.hah(2230, 107961, 9);

    public static string kif() => uc.hag[2231] ?? uc.hah(2231, 107970, 11);

    public static string kig() => uc.hag[2232] ?? uc.hah(2232, 107981, 16);

    public static string kih() => uc.hag[2233] ?? uc.hah(2233, 107997, 12);

    public static string kii() => uc.hag[2234] ?? uc.hah(2234, 108009, 11);

    public static string kij() => uc.hag[2235] ?? uc.hah(2235, 108020, 18);

    public static string kik() => uc.hag[2236] ?? uc.hah(2236, 108038, 18);

    public static string kil() => uc.hag[2237] ?? uc.hah(2237, 108056, 14);

    /// <summary>
    /// Four 7-unit ranges start here, for slots 2238 to 2241: 108070, 108077, 108084 and 108091,
    /// ending at 108098, where kiq begins.
    /// </summary>
    public static string kim() => uc.hag[2238] ?? uc.hah(2238, 108070, 7);

    public static string kin() => uc.hag[2239] ?? uc.hah(2239, 108077, 7);

    public static string kio() => uc.hag[2240] ?? uc.hah(2240, 108084, 7);

    public static string kip() => uc.hag[2241] ?? uc.hah(2241, 108091, 7);

    public static string kiq() => uc.hag[2242] ?? uc.hah(2242, 108098, 16);

    public static string kir() => uc.hag[2243] ?? uc.hah(2243, 108114, 16);

    public static string kis() => uc.hag[2244] ?? uc.hah(2244, 108130, 23);

    public static string kit() => uc.hag[2245] ?? uc.hah(2245, 108153, 15);

    public static string kiu() => uc.hag[2246] ?? uc.hah(2246, 108168, 25);

    public static string kiv() => uc.hag[2247] ?? uc.hah(2247, 108193, 26);

    public static string kiw() => uc.hag[2248] ?? uc.hah(2248, 108219, 10);

    public static string kix() => uc.hag[2249] ?? uc.hah(2249, 108229, 22);

    public static string kiy() => uc.hag[2250] ?? uc.hah(2250, 108251, 28);

    public static string kiz() => uc.hag[2251] ?? uc.hah(2251, 108279, 24);

    public static string kja() => uc.hag[2252] ?? uc.hah(2252, 108303, 23);

    public static string kjb() => uc.hag[2253] ?? uc.hah(2253, 108326, 19);

    public static string kjc() => uc.hag[2254] ?? uc.hah(2254, 108345, 21);

    public static string kjd() => uc.hag[2255] ?? uc.hah(2255, 108366, 23);

    public static string kje() => uc.hag[2256] ?? uc.hah(2256, 108389, 25);

    public static string kjf() => uc.hag[2257] ?? uc.hah(2257, 108414, 23);

    public static string kjg() => uc.hag[2258] ?? uc.hah(2258, 108437, 46);

    public static string kjh() => uc.hag[2259] ?? uc.hah(2259, 108483, 48);

    public static string kji() => uc.hag[2260] ?? uc.hah(2260, 108531, 32);

    /// <summary>
    /// A 162-unit range: 108563 + 162 = 108725, the start of kjk. It is the second longest in this
    /// file, after the 203-unit range at slot 2371.
    /// </summary>
    public static string kjj() => uc.hag[2261] ?? uc.hah(2261, 108563, 162);

    public static string kjk() => uc.hag[2262] ?? uc.hah(2262, 108725, 27);

    public static string kjl() => uc.hag[2263] ?? uc.hah(2263, 108752, 79);

    public static string kjm() => uc.hag[2264] ?? uc.hah(2264, 108831, 73);

    public static string kjn() => uc.hag[2265] ?? uc.hah(2265, 108904, 37);

    public static string kjo() => uc.hag[2266] ?? uc.hah(2266, 108941, 24);

    public static string kjp() => uc.hag[2267] ?? uc.hah(2267, 108965, 16);

    public static string kjq() => uc.hag[2268] ?? uc.hah(2268, 108981, 65);

    public static string kjr() => uc.hag[2269] ?? uc.hah(2269, 109046, 93);

    /// <summary>
    /// A six-unit range lies between a 93-unit range and an 82-unit one. The sum still holds:
    /// 109139 + 6 = 109145, the start given to kjt.
    /// </summary>
    public static string kjs() => uc.hag[2270] ?? uc.hah(2270, 109139, 6);

    public static string kjt() => uc.hag[2271] ?? uc.hah(2271, 109145, 82);

    public static string kju() => uc.hag[2272] ?? uc.hah(2272, 109227, 13);

    public static string kjv() => uc.hag[2273] ?? uc.hah(2273, 109240, 7);

    public static string kjw() => uc.hag[2274] ?? uc.hah(2274, 109247, 93);

    public static string kjx() => uc.hag[2275] ?? uc.hah(2275, 109340, 12);

    public static string kjy() => uc.hag[2276] ?? uc.hah(2276, 109352, 27);

    public static string kjz() => uc.hag[2277] ?? uc.hah(2277, 109379, 37);

    public static string kka() => uc.hag[2278] ?? uc.hah(2278, 109416, 40);

    public static string kkb() => uc.hag[2279] ?? uc.hah(2279, 109456, 13);

    /// <summary>
    /// This begins the longest run of equal lengths in the file: 22 accessors, kkc through kkx,
    /// slots 2280 to 2301, each with 7 units. They cover 109469 up to 109623, because 22 × 7 = 154.
    /// </summary>
    public static string kkc() => uc.hag[2280] ?? uc.hah(2280, 109469, 7);

    public static string kkd() => uc.hag[2281] ?? uc.hah(2281, 109476, 7);

    public static string kke() => uc.hag[2282] ?? uc.hah(2282, 109483, 7);

    public static string kkf() => uc.hag[2283] ?? uc.hah(2283, 109490, 7);

    public static string kkg() => uc.hag[2284] ?? uc.hah(2284, 109497, 7);

    public static string kkh() => uc.hag[2285] ?? uc.hah(2285, 109504, 7);

    public static string kki() => uc.hag[2286] ?? uc.hah(2286, 109511, 7);

    public static string kkj() => uc.hag[2287] ?? uc.hah(2287, 109518, 7);

    public static string kkk() => uc.hag[2288] ?? uc.hah(2288, 109525, 7);

    public static string kkl() => uc.hag[2289] ?? uc.hah(2289, 109532, 7);

    public static string kkm() => uc.hag[2290] ?? uc.hah(2290, 109539, 7);

    public static string kkn() => uc.hag[2291] ?? uc.hah(2291, 109546, 7);

    public static string kko() => uc.hag[2292] ?? uc.hah(2292, 109553, 7);

    public static string kkp() => uc.hag[2293] ?? uc.hah(2293, 109560, 7);

    public static string kkq() => uc.hag[2294] ?? uc.hah(2294, 109567, 7);

    public static string kkr() => uc.hag[2295] ?? uc.hah(2295, 109574, 7);

    public static string kks() => uc.hag[2296] ?? uc.hah(2296, 109581, 7);

    public static string kkt() => uc.hag[2297] ?? uc.hah(2297, 109588, 7);

    public static string kku() => uc.hag[2298] ?? uc.hah(2298, 109595, 7);

    public static string kkv() => uc.hag[2299] ?? uc.hah(2299, 109602, 7);

    public static string kkw() => uc.hag[2300] ?? uc.hah(2300, 109609, 7);

    /// <summary>
    /// The last of the 22 seven-unit ranges, 109616 up to 109623. If an accessor is added or
    /// removed inside this run, every start after it has to be shifted by 7.
    /// </summary>
    public static string kkx() => uc.hag[2301] ?? uc.hah(2301, 109616, 7);

    /// <summary>
    /// An 80-unit range right after the run, starting where it ended: 109616 + 7 = 109623.
    /// </summary>
    public static string kky() => uc.hag[2302] ?? uc.hah(2302, 109623, 80);

    public static string kkz() => uc.hag[2303] ?? uc.hah(2303, 109703, 22);

    public static string kla() => uc.hag[2304] ?? uc.hah(2304, 109725, 23);

    public static string klb() => uc.hag[2305] ?? uc.hah(2305, 109748, 10);

    public static string klc() => uc.hag[2306] ?? uc.hah(2306, 109758, 18);

    public static string kld() => uc.hag[2307] ?? uc.hah(2307, 109776, 21);

    public static string kle() => uc.hag[2308] ?? uc.hah(2308, 109797, 15);

    public static string klf() => uc.hag[2309] ?? uc.hah(2309, 109812, 7);

    public static string klg() => uc.hag[2310] ?? uc.hah(2310, 109819, 16);

    public static string klh() => uc.hag[2311] ?? uc.hah(2311, 109835, 9);

    public static string kli() => uc.hag[2312] ?? uc.hah(2312, 109844, 9);

    public static string klj() => uc.hag[2313] ?? uc.hah(2313, 109853, 13);

    public static string klk() => uc.hag[2314] ?? uc.hah(2314, 109866, 14);

    public static string kll() => uc.hag[2315] ?? uc.hah(2315, 109880, 15);

    public static string klm() => uc.hag[2316] ?? uc.hah(2316, 109895, 16);

    public static string kln() => uc.hag[2317] ?? uc.hah(2317, 109911, 11);

    public static string klo() => uc.hag[2318] ?? uc.hah(2318, 109922, 6);

    public static string klp() => uc.hag[2319] ?? uc.hah(2319, 109928, 16);

    public static string klq() => uc.hag[2320] ?? uc.hah(2320, 109944, 18);

    public static string klr() => uc.hag[2321] ?? uc.hah(2321, 109962, 16);

    public static string kls() => uc.hag[2322] ?? uc.hah(2322, 109978, 14);

    public static string klt() => uc.hag[2323] ?? uc.hah(2323, 109992, 14);

    public static string klu() => uc.hag[2324] ?? uc.hah(2324, 110006, 24);

    public static string klv() => uc.hag[2325] ?? uc.hah(2325, 110030, 20);

    public static string klw() => uc.hag[2326] ?? uc.hah(2326, 110050, 16);

    public static string klx() => uc.hag[2327] ?? uc.hah(2327, 110066, 9);

    public static string kly() => uc.hag[2328] ?? uc.hah(2328, 110075, 12);

    public static string klz() => uc.hag[2329] ?? uc.hah(2329, 110087, 16);

    public static string kma() => uc.hag[2330] ?? uc.hah(2330, 110103, 17);

    public static string kmb() => uc.hag[2331] ?? uc.hah(2331, 110120, 16);

    public static string kmc() => uc.hag[2332] ?? uc.hah(2332, 110136, 16);

    /// <summary>
    /// A 105-unit range, 110152 up to 110257. The next three lengths, 35, 68 and 33, bring the
    /// start to 110393 for kmh.
    /// </summary>
    public static string kmd() => uc.hag[2333] ?? uc.hah(2333, 110152, 105);

    public static string kme() => uc.hag[2334] ?? uc.hah(2334, 110257, 35);

    public static string kmf() => uc.hag[2335] ?? uc.hah(2335, 110292, 68);

    public static string kmg() => uc.hag[2336] ?? uc.hah(2336, 110360, 33);

    /// <summary>
    /// A 153-unit range, 110393 up to 110546, the third longest in this file.
    /// </summary>
    public static string kmh() => uc.hag[2337] ?? uc.hah(2337, 110393, 153);

    public static string kmi() => uc.hag[2338] ?? uc.hah(2338, 110546, 49);

    public static string kmj() => uc.hag[2339] ?? uc.hah(2339, 110595, 19);

    public static string kmk() => uc.hag[2340] ?? uc.hah(2340, 110614, 52);

    public static string kml() => uc.hag[2341] ?? uc.hah(2341, 110666, 29);

    public static string kmm() => uc.hag[2342] ?? uc.hah(2342, 110695, 17);

    public static string kmn() => uc.hag[2343] ?? uc.hah(2343, 110712, 7);

    public static string kmo() => uc.hag[2344] ?? uc.hah(2344, 110719, 10);

    public static string kmp() => uc.hag[2345] ?? uc.hah(2345, 110729, 11);

    public static string kmq() => uc.hag[2346] ?? uc.hah(2346, 110740, 14);

    public static string kmr() => uc.hag[2347] ?? uc.hah(2347, 110754, 19);

    public static string kms() => uc.hag[2348] ?? uc.hah(2348, 110773, 19);

    public static string kmt() => uc.hag[2349] ?? uc.hah(2349, 110792, 14);

    public static string kmu() => uc.hag[2350] ?? uc.hah(2350, 110806, 16);

    public static string kmv() => uc.hag[2351] ?? uc.hah(2351, 110822, 14);

    public static string kmw() => uc.hag[2352] ?? uc.hah(2352, 110836, 17);

    public static string kmx() => uc.hag[2353] ?? uc.hah(2353, 110853, 21);

    public static string kmy() => uc.hag[2354] ?? uc.hah(2354, 110874, 7);

    public static string kmz() => uc.hag[2355] ?? uc.hah(2355, 110881, 14);

    public static string kna() => uc.hag[2356] ?? uc.hah(2356, 110895, 12);

    public static string knb() => uc.hag[2357] ?? uc.hah(2357, 110907, 13);

    public static string knc() => uc.hag[2358] ?? uc.hah(2358, 110920, 13);

    public static string knd() => uc.hag[2359] ?? uc.hah(2359, 110933, 23);

    public static string kne() => uc.hag[2360] ?? uc.hah(2360, 110956, 8);

    public static string knf() => uc.hag[2361] ?? uc.hah(2361, 110964, 15);

    public static string kng() => uc.hag[2362] ?? uc.hah(2362, 110979, 12);

    public static string knh() => uc.hag[2363] ?? uc.hah(2363, 110991, 12);

    public static string kni() => uc.hag[2364] ?? uc.hah(2364, 111003, 11);

    public static string knj() => uc.hag[2365] ?? uc.hah(2365, 111014, 16);

    public static string knk() => uc.hag[2366] ?? uc.hah(2366, 111030, 6);

    public static string knl() => uc.hag[2367] ?? uc.hah(2367, 111036, 29);

    public static string knm() => uc.hag[2368] ?? uc.hah(2368, 111065, 18);

    public static string knn() => uc.hag[2369] ?? uc.hah(2369, 111083, 11);

    public static string kno() => uc.hag[2370] ?? uc.hah(2370, 111094, 80);

    /// <summary>
    /// At 203 units, from 111174 up to 111377, this is the longest range in this file. The
    /// neighbours on either side are 80 and 37 units.
    /// </summary>
    public static string knp() => uc.hag[2371] ?? uc.hah(2371, 111174, 203);

    public static string knq() => uc.hag[2372] ?? uc.hah(2372, 111377, 37);

    public static string knr() => uc.hag[2373] ?? uc.hah(2373, 111414, 102);

    public static string kns() => uc.hag[2374] ?? uc.hah(2374, 111516, 40);

    /// <summary>
    /// A three-unit range, 111556 up to 111559, between 40-unit and 8-unit ranges. It is the second
    /// shortest here, after the two-unit one at slot 2461.
    /// </summary>
    public static string knt() => uc.hag[2375] ?? uc.hah(2375, 111556, 3);

    public static string knu() => uc.hag[2376] ?? uc.hah(2376, 111559, 8);

    public static string knv() => uc.hag[2377] ?? uc.hah(2377, 111567, 83);

    public static string knw() => uc.hag[2378] ?? uc.hah(2378, 111650, 85);

    public static string knx() => uc.hag[2379] ?? uc.hah(2379, 111735, 80);

    public static string kny() => uc.hag[2380] ?? uc.hah(2380, 111815, 17);

    public static string knz() => uc.hag[2381] ?? uc.hah(2381, 111832, 9);

    /// <summary>
    /// Another run of four 7-unit ranges, for slots 2382 to 2385. They cover 111841 up to 111869,
    /// where koe begins with 43 units.
    /// </summary>
    public static string koa() => uc.hag[2382] ?? uc.hah(2382, 111841, 7);

    public static string kob() => uc.hag[2383] ?? uc.hah(2383, 111848, 7);

    public static string koc() => uc.hag[2384] ?? uc.hah(2384, 111855, 7);

    public static string kod() => uc.hag[2385] ?? uc.hah(2385, 111862, 7);

    public static string koe() => uc.hag[2386] ?? uc.hah(2386, 111869, 43);

    public static string kof() => uc.hag[2387] ?? uc.hah(2387, 111912, 83);

    public static string kog() => uc.hag[2388] ?? uc.hah(2388, 111995, 41);

    public static string koh() => uc.hag[2389] ?? uc.hah(2389, 112036, 6);

    public static string koi() => uc.hag[2390] ?? uc.hah(2390, 112042, 17);

    public static string koj() => uc.hag[2391] ?? uc.hah(2391, 112059, 11);

    public static string kok() => uc.hag[2392] ?? uc.hah(2392, 112070, 20);

    public static string kol() => uc.hag[2393] ?? uc.hah(2393, 112090, 13);

    public static string kom() => uc.hag[2394] ?? uc.hah(2394, 112103, 12);

    public static string kon() => uc.hag[2395] ?? uc.hah(2395, 112115, 10);

    public static string koo() => uc.hag[2396] ?? uc.hah(2396, 112125, 18);

    public static string kop() => uc.hag[2397] ?? uc.hah(2397, 112143, 18);

    public static string koq() => uc.hag[2398] ?? uc.hah(2398, 112161, 19);

    public static string kor() => uc.hag[2399] ?? uc.hah(2399, 112180, 14);

    public static string kos() => uc.hag[2400] ?? uc.hah(2400, 112194, 14);

    public static string kot() => uc.hag[2401] ?? uc.hah(2401, 112208, 18);

    public static string kou() => uc.hag[2402] ?? uc.hah(2402, 112226, 17);

    public static string kov() => uc.hag[2403] ?? uc.hah(2403, 112243, 19);

    public static string kow() => uc.hag[2404] ?? uc.hah(2404, 112262, 19);

    public static string kox() => uc.hag[2405] ?? uc.hah(2405, 112281, 23);

    public static string koy() => uc.hag[2406] ?? uc.hah(2406, 112304, 14);

    public static string koz() => uc.hag[2407] ?? uc.hah(2407, 112318, 13);

    public static string kpa() => uc.hag[2408] ?? uc.hah(2408, 112331, 8);

    public static string kpb() => uc.hag[2409] ?? uc.hah(2409, 112339, 15);

    public static string kpc() => uc.hag[2410] ?? uc.hah(2410, 112354, 12);

    public static string kpd() => uc.hag[2411] ?? uc.hah(2411, 112366, 17);

    /// <summary>
    /// The middle of four 17-unit ranges in a row, for slots 2411 to 2414. They start at 112366 and
    /// end at 112434, since 4 × 17 = 68.
    /// </summary>
    public static string kpe() => uc.hag[2412] ?? uc.hah(2412, 112383, 17);

    public static string kpf() => uc.hag[2413] ?? uc.hah(2413, 112400, 17);

    public static string kpg() => uc.hag[2414] ?? uc.hah(2414, 112417, 17);

    public static string kph() => uc.hag[2415] ?? uc.hah(2415, 112434, 16);

    public static string kpi() => uc.hag[2416] ?? uc.hah(2416, 112450, 12);

    public static string kpj() => uc.hag[2417] ?? uc.hah(2417, 112462, 22);

    public static string kpk() => uc.hag[2418] ?? uc.hah(2418, 112484, 25);

    public static string kpl() => uc.hag[2419] ?? uc.hah(2419, 112509, 7);

    public static string kpm() => uc.hag[2420] ?? uc.hah(2420, 112516, 17);

    public static string kpn() => uc.hag[2421] ?? uc.hah(2421, 112533, 21);

    public static string kpo() => uc.hag[2422] ?? uc.hah(2422, 112554, 16);

    public static string kpp() => uc.hag[2423] ?? uc.hah(2423, 112570, 7);

    public static string kpq() => uc.hag[2424] ?? uc.hah(2424, 112577, 10);

    public static string kpr() => uc.hag[2425] ?? uc.hah(2425, 112587, 10);

    public static string kps() => uc.hag[2426] ?? uc.hah(2426, 112597, 16);

    public static string kpt() => uc.hag[2427] ?? uc.hah(2427, 112613, 21);

    public static string kpu() => uc.hag[2428] ?? uc.hah(2428, 112634, 9);

    public static string kpv() => uc.hag[2429] ?? uc.hah(2429, 112643, 18);

    public static string kpw() => uc.hag[2430] ?? uc.hah(2430, 112661, 11);

    public static string kpx() => uc.hag[2431] ?? uc.hah(2431, 112672, 18);

    public static string kpy() => uc.hag[2432] ?? uc.hah(2432, 112690, 11);

    public static string kpz() => uc.hag[2433] ?? uc.hah(2433, 112701, 7);

    public static string kqa() => uc.hag[2434] ?? uc.hah(2434, 112708, 7);

    public static string kqb() => uc.hag[2435] ?? uc.hah(2435, 112715, 14);

    public static string kqc() => uc.hag[2436] ?? uc.hah(2436, 112729, 16);

    public static string kqd() => uc.hag[2437] ?? uc.hah(2437, 112745, 17);

    public static string kqe() => uc.hag[2438] ?? uc.hah(2438, 112762, 18);

    public static string kqf() => uc.hag[2439] ?? uc.hah(2439, 112780, 23);

    public static string kqg() => uc.hag[2440] ?? uc.hah(2440, 112803, 18);

    public static string kqh() => uc.hag[2441] ?? uc.hah(2441, 112821, 18);

    public static string kqi() => uc.hag[2442] ?? uc.hah(2442, 112839, 16);

    public static string kqj() => uc.hag[2443] ?? uc.hah(2443, 112855, 16);

    public static string kqk() => uc.hag[2444] ?? uc.hah(2444, 112871, 27);

    public static string kql() => uc.hag[2445] ?? uc.hah(2445, 112898, 28);

    public static string kqm() => uc.hag[2446] ?? uc.hah(2446, 112926, 8);

    public static string kqn() => uc.hag[2447] ?? uc.hah(2447, 112934, 8);

    public static string kqo() => uc.hag[2448] ?? uc.hah(2448, 112942, 14);

    public static string kqp() => uc.hag[2449] ?? uc.hah(2449, 112956, 9);

    public static string kqq() => uc.hag[2450] ?? uc.hah(2450, 112965, 9);

    public static string kqr() => uc.hag[2451] ?? uc.hah(2451, 112974, 7);

    public static string kqs() => uc.hag[2452] ?? uc.hah(2452, 112981, 14);

    public static string kqt() => uc.hag[2453] ?? uc.hah(2453, 112995, 20);

    public static string kqu() => uc.hag[2454] ?? uc.hah(2454, 113015, 16);

    public static string kqv() => uc.hag[2455] ?? uc.hah(2455, 113031, 54);

    public static string kqw() => uc.hag[2456] ?? uc.hah(2456, 113085, 8);

    public static string kqx() => uc.hag[2457] ?? uc.hah(2457, 113093, 9);

    public static string kqy() => uc.hag[2458] ?? uc.hah(2458, 113102, 10);

    public static string kqz() => uc.hag[2459] ?? uc.hah(2459, 113112, 14);

    public static string kra() => uc.hag[2460] ?? uc.hah(2460, 113126, 16);

    /// <summary>
    /// A two-unit range, 113142 up to 113144, the shortest in the file. The pattern is the same as
    /// in every other slot: hag[2461] first, hah only if that slot is null.
    /// </summary>
    public static string krb() => uc.hag[2461] ?? uc.hah(2461, 113142, 2);

    public static string krc() => uc.hag[2462] ?? uc.hah(2462, 113144, 5);

    public static string krd() => uc.hag[2463] ?? uc.hah(2463, 113149, 33);

    public static string kre() => uc.hag[2464] ?? uc.hah(2464, 113182, 46);

    public static string krf() => uc.hag[2465] ?? uc.hah(2465, 113228, 5);

    public static string krg() => uc.hag[2466] ?? uc.hah(2466, 113233, 15);

    public static string krh() => uc.hag[2467] ?? uc.hah(2467, 113248, 17);

    public static string kri() => uc.hag[2468] ?? uc.hah(2468, 113265, 14);

    public static string krj() => uc.hag[2469] ?? uc.hah(2469, 113279, 11);

    public static string krk() => uc.hag[2470] ?? uc.hah(2470, 113290, 10);

    public static string krl() => uc.hag[2471] ?? uc.hah(2471, 113300, 10);

    public static string krm() => uc.hag[2472] ?? uc.hah(2472, 113310, 8);

    /// <summary>
    /// A 139-unit range followed by one of 120 units: 113318 + 139 = 113457, and 113457 + 120 =
    /// 113577, the start of krp.
    /// </summary>
    public static string krn() => uc.hag[2473] ?? uc.hah(2473, 113318, 139);

    public static string kro() => uc.hag[2474] ?? uc.hah(2474, 113457, 120);

    public static string krp() => uc.hag[2475] ?? uc.hah(2475, 113577, 49);

    public static string krq() => uc.hag[2476] ?? uc.hah(2476, 113626, 7);

    public static string krr() => uc.hag[2477] ?? uc.hah(2477, 113633, 7);

    public static string krs() => uc.hag[2478] ?? uc.hah(2478, 113640, 67);

    public static string krt() => uc.hag[2479] ?? uc.hah(2479, 113707, 58);

    /// <summary>
    /// A seven-unit range between a 58-unit and a 72-unit one: 113765 + 7 = 113772, the start of
    /// krv.
    /// </summary>
    public static string kru() => uc.hag[2480] ?? uc.hah(2480, 113765, 7);

    public static string krv() => uc.hag[2481] ?? uc.hah(2481, 113772, 72);

    public static string krw() => uc.hag[2482] ?? uc.hah(2482, 113844, 59);

    /// <summary>
    /// The last accessor here covers slot 2483, and its range is 113903 up to 113922. That makes
    /// the total covered by this file 113922 − 106126 = 7796 units across 328 slots.
    /// </summary>
    public static string krx() => uc.hag[2483] ?? uc.hah(2483, 113903, 19);
}
