/*
 * Maps each of 370 public static accessors to one fixed slot of the shared array hag, at indexes
 * 369 through 738 in the order the accessors appear. Each accessor reads its slot and returns that
 * string when it is non-null; only a null slot sends control to hah, with the same index, a
 * running position and a width. Every position equals the previous accessor's position plus its
 * width, so the entries tile one unbroken range from 16923 up to 34734 with no gaps or overlaps.
 * The accessors share only hag and hah, so they can be called in any order.
 */
using System.Runtime.InteropServices;

namespace d
{
    [StructLayout(LayoutKind.Auto, CharSet = CharSet.Auto)]
    internal partial class uc
    {
/// <summary>
/// Index 369 appears twice: as the hag subscript and as hah's first argument. Every accessor keeps
/// these two numbers equal. Because the ?? operator evaluates its right side only when the left
/// side is null, a filled hag[369] is returned without calling hah at all. The position and width
/// then have no effect on that call. A null slot returns whatever hah(369, 16923, 48) yields. If
/// hag itself were null, reading the slot would throw NullReferenceException before hah is reached.
/// </summary>
public static string hoo() { return hag[369] ?? hah(369, 16923, 48); }
/// <summary>
/// The chaining rule at work: hoo starts at 16923 with width 48, and 16923 + 48 = 16971, which is
/// hop's start. If any width in the list is edited, every later start must move by the same amount
/// to keep the chain unbroken. For example, widening hoo to 50 would push hop to 16973 and shift
/// every start after it by 2.
/// </summary>
public static string hop() { return hag[370] ?? hah(370, 16971, 95); }
public static string hoq() { return hag[371] ?? hah(371, 17066, 7); }
/// <summary>
/// The width is 133, one of the wider entries in the early part of the list. Its start of 17073
/// comes from hoq: 17066 + 7. The next start follows as 17073 + 133 = 17206, which is what hos
/// uses.
/// </summary>
public static string hor() { return hag[372] ?? hah(372, 17073, 133); }
public static string hos() { return hag[373] ?? hah(373, 17206, 14); }
public static string hot() { return hag[374] ?? hah(374, 17220, 20); }
public static string hou() { return hag[375] ?? hah(375, 17240, 10); }
public static string hov() { return hag[376] ?? hah(376, 17250, 35); }
public static string how() { return hag[377] ?? hah(377, 17285, 27); }
public static string hox() { return hag[378] ?? hah(378, 17312, 8); }
public static string hoy() { return hag[379] ?? hah(379, 17320, 35); }
public static string hoz() { return hag[380] ?? hah(380, 17355, 18); }
public static string hpa() { return hag[381] ?? hah(381, 17373, 28); }
public static string hpb() { return hag[382] ?? hah(382, 17401, 26); }
public static string hpc() { return hag[383] ?? hah(383, 17427, 9); }
public static string hpd() { return hag[384] ?? hah(384, 17436, 47); }
public static string hpe() { return hag[385] ?? hah(385, 17483, 7); }
public static string hpf() { return hag[386] ?? hah(386, 17490, 25); }
/// <summary>
/// A width of 3 is legal here, as it is for several other entries. It advances the running position
/// only from 17515 to 17518, the start used by hph.
/// </summary>
public static string hpg() { return hag[387] ?? hah(387, 17515, 3); }
public static string hph() { return hag[388] ?? hah(388, 17518, 14); }
public static string hpi() { return hag[389] ?? hah(389, 17532, 20); }
public static string hpj() { return hag[390] ?? hah(390, 17552, 17); }
public static string hpk() { return hag[391] ?? hah(391, 17569, 29); }
public static string hpl() { return hag[392] ?? hah(392, 17598, 5); }
public static string hpm() { return hag[393] ?? hah(393, 17603, 11); }
public static string hpn() { return hag[394] ?? hah(394, 17614, 22); }
public static string hpo() { return hag[395] ?? hah(395, 17636, 14); }
public static string hpp() { return hag[396] ?? hah(396, 17650, 24); }
public static string hpq() { return hag[397] ?? hah(397, 17674, 22); }
public static string hpr() { return hag[398] ?? hah(398, 17696, 14); }
public static string hps() { return hag[399] ?? hah(399, 17710, 17); }
public static string hpt() { return hag[400] ?? hah(400, 17727, 8); }
public static string hpu() { return hag[401] ?? hah(401, 17735, 7); }
public static string hpv() { return hag[402] ?? hah(402, 17742, 11); }
public static string hpw() { return hag[403] ?? hah(403, 17753, 7); }
/// <summary>
/// Width 1 is the smallest nonzero width in the list. hpx covers position 17760 alone, and hpy
/// begins immediately at 17761.
/// </summary>
public static string hpx() { return hag[404] ?? hah(404, 17760, 1); }
public static string hpy() { return hag[405] ?? hah(405, 17761, 2); }
public static string hpz() { return hag[406] ?? hah(406, 17763, 3); }
public static string hqa() { return hag[407] ?? hah(407, 17766, 12); }
public static string hqb() { return hag[408] ?? hah(408, 17778, 13); }
public static string hqc() { return hag[409] ?? hah(409, 17791, 9); }
public static string hqd() { return hag[410] ?? hah(410, 17800, 5); }
public static string hqe() { return hag[411] ?? hah(411, 17805, 19); }
public static string hqf() { return hag[412] ?? hah(412, 17824, 20); }
public static string hqg() { return hag[413] ?? hah(413, 17844, 22); }
public static string hqh() { return hag[414] ?? hah(414, 17866, 19); }
public static string hqi() { return hag[415] ?? hah(415, 17885, 20); }
public static string hqj() { return hag[416] ?? hah(416, 17905, 20); }
public static string hqk() { return hag[417] ?? hah(417, 17925, 35); }
public static string hql() { return hag[418] ?? hah(418, 17960, 22); }
public static string hqm() { return hag[419] ?? hah(419, 17982, 14); }
public static string hqn() { return hag[420] ?? hah(420, 17996, 14); }
/// <summary>
/// Two wide entries come in a row here. hqo runs from 18010 for 82, ending where hqp begins (18010
/// + 82 = 18092). hqp then runs for 144 and hands off at 18236 to hqq.
/// </summary>
public static string hqo() { return hag[421] ?? hah(421, 18010, 82); }
public static string hqp() { return hag[422] ?? hah(422, 18092, 144); }
public static string hqq() { return hag[423] ?? hah(423, 18236, 4); }
public static string hqr() { return hag[424] ?? hah(424, 18240, 5); }
public static string hqs() { return hag[425] ?? hah(425, 18245, 5); }
public static string hqt() { return hag[426] ?? hah(426, 18250, 50); }
public static string hqu() { return hag[427] ?? hah(427, 18300, 44); }
public static string hqv() { return hag[428] ?? hah(428, 18344, 39); }
public static string hqw() { return hag[429] ?? hah(429, 18383, 31); }
public static string hqx() { return hag[430] ?? hah(430, 18414, 62); }
public static string hqy() { return hag[431] ?? hah(431, 18476, 29); }
/// <summary>
/// The width of 149 is followed by a drop to 61 for hra. The chain still holds: 18505 + 149 =
/// 18654.
/// </summary>
public static string hqz() { return hag[432] ?? hah(432, 18505, 149); }
public static string hra() { return hag[433] ?? hah(433, 18654, 61); }
public static string hrb() { return hag[434] ?? hah(434, 18715, 18); }
public static string hrc() { return hag[435] ?? hah(435, 18733, 16); }
public static string hrd() { return hag[436] ?? hah(436, 18749, 116); }
public static string hre() { return hag[437] ?? hah(437, 18865, 40); }
public static string hrf() { return hag[438] ?? hah(438, 18905, 47); }
public static string hrg() { return hag[439] ?? hah(439, 18952, 10); }
public static string hrh() { return hag[440] ?? hah(440, 18962, 26); }
public static string hri() { return hag[441] ?? hah(441, 18988, 9); }
public static string hrj() { return hag[442] ?? hah(442, 18997, 41); }
public static string hrk() { return hag[443] ?? hah(443, 19038, 9); }
public static string hrl() { return hag[444] ?? hah(444, 19047, 11); }
public static string hrm() { return hag[445] ?? hah(445, 19058, 6); }
public static string hrn() { return hag[446] ?? hah(446, 19064, 8); }
public static string hro() { return hag[447] ?? hah(447, 19072, 47); }
public static string hrp() { return hag[448] ?? hah(448, 19119, 19); }
public static string hrq() { return hag[449] ?? hah(449, 19138, 16); }
/// <summary>
/// hrr and hrs each have width 2, so their starts step 19154, 19156, 19158. The third of these is
/// where hrt begins.
/// </summary>
public static string hrr() { return hag[450] ?? hah(450, 19154, 2); }
public static string hrs() { return hag[451] ?? hah(451, 19156, 2); }
public static string hrt() { return hag[452] ?? hah(452, 19158, 35); }
public static string hru() { return hag[453] ?? hah(453, 19193, 44); }
public static string hrv() { return hag[454] ?? hah(454, 19237, 5); }
public static string hrw() { return hag[455] ?? hah(455, 19242, 50); }
public static string hrx() { return hag[456] ?? hah(456, 19292, 12); }
public static string hry() { return hag[457] ?? hah(457, 19304, 41); }
public static string hrz() { return hag[458] ?? hah(458, 19345, 3); }
public static string hsa() { return hag[459] ?? hah(459, 19348, 58); }
public static string hsb() { return hag[460] ?? hah(460, 19406, 12); }
public static string hsc() { return hag[461] ?? hah(461, 19418, 9); }
public static string hsd() { return hag[462] ?? hah(462, 19427, 47); }
/// <summary>
/// 19474 + 140 = 19614, which is hsf's start. Wide and narrow entries mix freely, so the width
/// alone says nothing about an entry's neighbours.
/// </summary>
public static string hse() { return hag[463] ?? hah(463, 19474, 140); }
public static string hsf() { return hag[464] ?? hah(464, 19614, 21); }
public static string hsg() { return hag[465] ?? hah(465, 19635, 26); }
public static string hsh() { return hag[466] ?? hah(466, 19661, 16); }
public static string hsi() { return hag[467] ?? hah(467, 19677, 19); }
public static string hsj() { return hag[468] ?? hah(468, 19696, 18); }
public static string hsk() { return hag[469] ?? hah(469, 19714, 24); }
public static string hsl() { return hag[470] ?? hah(470, 19738, 18); }
public static string hsm() { return hag[471] ?? hah(471, 19756, 25); }
public static string hsn() { return hag[472] ?? hah(472, 19781, 16); }
public static string hso() { return hag[473] ?? hah(473, 19797, 15); }
public static string hsp() { return hag[474] ?? hah(474, 19812, 31); }
public static string hsq() { return hag[475] ?? hah(475, 19843, 53); }
public static string hsr() { return hag[476] ?? hah(476, 19896, 8); }
public static string hss() { return hag[477] ?? hah(477, 19904, 27); }
public static string hst() { return hag[478] ?? hah(478, 19931, 6); }
public static string hsu() { return hag[479] ?? hah(479, 19937, 27); }
public static string hsv() { return hag[480] ?? hah(480, 19964, 5); }
public static string hsw() { return hag[481] ?? hah(481, 19969, 2); }
public static string hsx() { return hag[482] ?? hah(482, 19971, 121); }
public static string hsy() { return hag[483] ?? hah(483, 20092, 55); }
public static string hsz() { return hag[484] ?? hah(484, 20147, 13); }
public static string hta() { return hag[485] ?? hah(485, 20160, 30); }
public static string htb() { return hag[486] ?? hah(486, 20190, 11); }
public static string htc() { return hag[487] ?? hah(487, 20201, 57); }
public static string htd() { return hag[488] ?? hah(488, 20258, 18); }
public static string hte() { return hag[489] ?? hah(489, 20276, 74); }
public static string htf() { return hag[490] ?? hah(490, 20350, 22); }
public static string htg() { return hag[491] ?? hah(491, 20372, 23); }
public static string hth() { return hag[492] ?? hah(492, 20395, 7); }
public static string hti() { return hag[493] ?? hah(493, 20402, 6); }
public static string htj() { return hag[494] ?? hah(494, 20408, 49); }
/// <summary>
/// Another width-1 entry, at 20457. It sits between htj, which ends there (20408 + 49), and htl,
/// which starts at 20458.
/// </summary>
public static string htk() { return hag[495] ?? hah(495, 20457, 1); }
public static string htl() { return hag[496] ?? hah(496, 20458, 27); }
public static string htm() { return hag[497] ?? hah(497, 20485, 35); }
public static string htn() { return hag[498] ?? hah(498, 20520, 117); }
public static string hto() { return hag[499] ?? hah(499, 20637, 27); }
public static string htp() { return hag[500] ?? hah(500, 20664, 12); }
public static string htq() { return hag[501] ?? hah(501, 20676, 48); }
public static string htr() { return hag[502] ?? hah(502, 20724, 52); }
public static string hts() { return hag[503] ?? hah(503, 20776, 67); }
public static string htt() { return hag[504] ?? hah(504, 20843, 27); }
public static string htu() { return hag[505] ?? hah(505, 20870, 19); }
/// <summary>
/// Width 679 is one of the largest in the list. Starting from 20889, it moves the running position
/// to 21568, where htw begins. An error in this width would misplace every one of the remaining
/// entries through ict.
/// </summary>
public static string htv() { return hag[506] ?? hah(506, 20889, 679); }
public static string htw() { return hag[507] ?? hah(507, 21568, 11); }
/// <summary>
/// Large widths cluster in this stretch. htx takes 295 from 21579 and ends at 21874. After hty's
/// 26, htz takes 423 from 21900, so hua begins at 22323.
/// </summary>
public static string htx() { return hag[508] ?? hah(508, 21579, 295); }
public static string hty() { return hag[509] ?? hah(509, 21874, 26); }
public static string htz() { return hag[510] ?? hah(510, 21900, 423); }
public static string hua() { return hag[511] ?? hah(511, 22323, 15); }
/// <summary>
/// 22338 + 308 = 22646, the start of huc. A few lines later huf takes a similar 312 from 22791 and
/// ends at 23103.
/// </summary>
public static string hub() { return hag[512] ?? hah(512, 22338, 308); }
public static string huc() { return hag[513] ?? hah(513, 22646, 13); }
public static string hud() { return hag[514] ?? hah(514, 22659, 55); }
public static string hue() { return hag[515] ?? hah(515, 22714, 77); }
public static string huf() { return hag[516] ?? hah(516, 22791, 312); }
public static string hug() { return hag[517] ?? hah(517, 23103, 11); }
public static string huh() { return hag[518] ?? hah(518, 23114, 12); }
public static string hui() { return hag[519] ?? hah(519, 23126, 19); }
public static string huj() { return hag[520] ?? hah(520, 23145, 2); }
public static string huk() { return hag[521] ?? hah(521, 23147, 16); }
public static string hul() { return hag[522] ?? hah(522, 23163, 3); }
public static string hum() { return hag[523] ?? hah(523, 23166, 13); }
public static string hun() { return hag[524] ?? hah(524, 23179, 12); }
public static string huo() { return hag[525] ?? hah(525, 23191, 24); }
/// <summary>
/// 3651 is the largest width in the list. It carries the running position from 23215 to 26866, the
/// start of huq. It is also the widest single jump between neighbouring starts anywhere in the
/// list.
/// </summary>
public static string hup() { return hag[526] ?? hah(526, 23215, 3651); }
public static string huq() { return hag[527] ?? hah(527, 26866, 6); }
public static string hur() { return hag[528] ?? hah(528, 26872, 19); }
/// <summary>
/// Width 0 occupies no room. hus starts at 26891, the end of hur (26872 + 19), and hands that same
/// 26891 to hut. A zero width is the only way two neighbouring accessors get the same start. The
/// index still differs (529 and 530), so each reads its own hag slot.
/// </summary>
public static string hus() { return hag[529] ?? hah(529, 26891, 0); }
/// <summary>
/// hut shares its start of 26891 with hus only because hus has zero width. Its own width of 1 moves
/// the chain on to 26892.
/// </summary>
public static string hut() { return hag[530] ?? hah(530, 26891, 1); }
public static string huu() { return hag[531] ?? hah(531, 26892, 6); }
public static string huv() { return hag[532] ?? hah(532, 26898, 5); }
public static string huw() { return hag[533] ?? hah(533, 26903, 23); }
public static string hux() { return hag[534] ?? hah(534, 26926, 13); }
public static string huy() { return hag[535] ?? hah(535, 26939, 5); }
public static string huz() { return hag[536] ?? hah(536, 26944, 8); }
/// <summary>
/// Six accessors in a row, hva through hvf, each have width 6. Their starts step evenly: 26952,
/// 26958, 26964, 26970, 26976, 26982. hvg then picks up at 26988.
/// </summary>
public static string hva() { return hag[537] ?? hah(537, 26952, 6); }
public static string hvb() { return hag[538] ?? hah(538, 26958, 6); }
public static string hvc() { return hag[539] ?? hah(539, 26964, 6); }
public static string hvd() { return hag[540] ?? hah(540, 26970, 6); }
public static string hve() { return hag[541] ?? hah(541, 26976, 6); }
public static string hvf() { return hag[542] ?? hah(542, 26982, 6); }
/// <summary>
/// After the run of sixes comes a width of 117. It takes the position from 26988 to 27105, where
/// hvh returns to width 6.
/// </summary>
public static string hvg() { return hag[543] ?? hah(543, 26988, 117); }
public static string hvh() { return hag[544] ?? hah(544, 27105, 6); }
public static string hvi() { return hag[545] ?? hah(545, 27111, 33); }
public static string hvj() { return hag[546] ?? hah(546, 27144, 16); }
public static string hvk() { return hag[547] ?? hah(547, 27160, 89); }
public static string hvl() { return hag[548] ?? hah(548, 27249, 6); }
public static string hvm() { return hag[549] ?? hah(549, 27255, 55); }
public static string hvn() { return hag[550] ?? hah(550, 27310, 14); }
public static string hvo() { return hag[551] ?? hah(551, 27324, 23); }
public static string hvp() { return hag[552] ?? hah(552, 27347, 26); }
public static string hvq() { return hag[553] ?? hah(553, 27373, 17); }
public static string hvr() { return hag[554] ?? hah(554, 27390, 53); }
public static string hvs() { return hag[555] ?? hah(555, 27443, 40); }
public static string hvt() { return hag[556] ?? hah(556, 27483, 24); }
public static string hvu() { return hag[557] ?? hah(557, 27507, 13); }
public static string hvv() { return hag[558] ?? hah(558, 27520, 46); }
public static string hvw() { return hag[559] ?? hah(559, 27566, 10); }
public static string hvx() { return hag[560] ?? hah(560, 27576, 31); }
public static string hvy() { return hag[561] ?? hah(561, 27607, 11); }
public static string hvz() { return hag[562] ?? hah(562, 27618, 47); }
public static string hwa() { return hag[563] ?? hah(563, 27665, 20); }
public static string hwb() { return hag[564] ?? hah(564, 27685, 39); }
public static string hwc() { return hag[565] ?? hah(565, 27724, 16); }
public static string hwd() { return hag[566] ?? hah(566, 27740, 18); }
public static string hwe() { return hag[567] ?? hah(567, 27758, 46); }
public static string hwf() { return hag[568] ?? hah(568, 27804, 8); }
/// <summary>
/// 27812 + 154 = 27966, hwh's start. Entries on either side are narrow (8 and 14), so this one
/// width accounts for most of the local span.
/// </summary>
public static string hwg() { return hag[569] ?? hah(569, 27812, 154); }
public static string hwh() { return hag[570] ?? hah(570, 27966, 14); }
public static string hwi() { return hag[571] ?? hah(571, 27980, 16); }
public static string hwj() { return hag[572] ?? hah(572, 27996, 7); }
public static string hwk() { return hag[573] ?? hah(573, 28003, 17); }
public static string hwl() { return hag[574] ?? hah(574, 28020, 20); }
public static string hwm() { return hag[575] ?? hah(575, 28040, 16); }
public static string hwn() { return hag[576] ?? hah(576, 28056, 6); }
public static string hwo() { return hag[577] ?? hah(577, 28062, 3); }
public static string hwp() { return hag[578] ?? hah(578, 28065, 6); }
public static string hwq() { return hag[579] ?? hah(579, 28071, 96); }
public static string hwr() { return hag[580] ?? hah(580, 28167, 54); }
public static string hws() { return hag[581] ?? hah(581, 28221, 41); }
public static string hwt() { return hag[582] ?? hah(582, 28262, 12); }
public static string hwu() { return hag[583] ?? hah(583, 28274, 47); }
public static string hwv() { return hag[584] ?? hah(584, 28321, 23); }
public static string hww() { return hag[585] ?? hah(585, 28344, 4); }
public static string hwx() { return hag[586] ?? hah(586, 28348, 49); }
public static string hwy() { return hag[587] ?? hah(587, 28397, 89); }
public static string hwz() { return hag[588] ?? hah(588, 28486, 6); }
public static string hxa() { return hag[589] ?? hah(589, 28492, 21); }
public static string hxb() { return hag[590] ?? hah(590, 28513, 50); }
public static string hxc() { return hag[591] ?? hah(591, 28563, 46); }
public static string hxd() { return hag[592] ?? hah(592, 28609, 139); }
/// <summary>
/// hxe takes 429 from 28748 to 29177. hxf follows at once with 297 and ends at 29474. The two
/// together span 726 positions.
/// </summary>
public static string hxe() { return hag[593] ?? hah(593, 28748, 429); }
public static string hxf() { return hag[594] ?? hah(594, 29177, 297); }
public static string hxg() { return hag[595] ?? hah(595, 29474, 17); }
public static string hxh() { return hag[596] ?? hah(596, 29491, 146); }
public static string hxi() { return hag[597] ?? hah(597, 29637, 22); }
public static string hxj() { return hag[598] ?? hah(598, 29659, 52); }
public static string hxk() { return hag[599] ?? hah(599, 29711, 44); }
public static string hxl() { return hag[600] ?? hah(600, 29755, 8); }
public static string hxm() { return hag[601] ?? hah(601, 29763, 77); }
public static string hxn() { return hag[602] ?? hah(602, 29840, 16); }
public static string hxo() { return hag[603] ?? hah(603, 29856, 6); }
public static string hxp() { return hag[604] ?? hah(604, 29862, 8); }
public static string hxq() { return hag[605] ?? hah(605, 29870, 5); }
public static string hxr() { return hag[606] ?? hah(606, 29875, 18); }
/// <summary>
/// 29893 + 468 = 30361, the start of hxt. Two width-6 entries then follow before hxv.
/// </summary>
public static string hxs() { return hag[607] ?? hah(607, 29893, 468); }
public static string hxt() { return hag[608] ?? hah(608, 30361, 6); }
public static string hxu() { return hag[609] ?? hah(609, 30367, 6); }
public static string hxv() { return hag[610] ?? hah(610, 30373, 58); }
public static string hxw() { return hag[611] ?? hah(611, 30431, 159); }
public static string hxx() { return hag[612] ?? hah(612, 30590, 136); }
public static string hxy() { return hag[613] ?? hah(613, 30726, 21); }
public static string hxz() { return hag[614] ?? hah(614, 30747, 13); }
public static string hya() { return hag[615] ?? hah(615, 30760, 25); }
public static string hyb() { return hag[616] ?? hah(616, 30785, 7); }
public static string hyc() { return hag[617] ?? hah(617, 30792, 33); }
public static string hyd() { return hag[618] ?? hah(618, 30825, 6); }
public static string hye() { return hag[619] ?? hah(619, 30831, 12); }
public static string hyf() { return hag[620] ?? hah(620, 30843, 19); }
public static string hyg() { return hag[621] ?? hah(621, 30862, 26); }
public static string hyh() { return hag[622] ?? hah(622, 30888, 3); }
public static string hyi() { return hag[623] ?? hah(623, 30891, 6); }
public static string hyj() { return hag[624] ?? hah(624, 30897, 2); }
public static string hyk() { return hag[625] ?? hah(625, 30899, 2); }
public static string hyl() { return hag[626] ?? hah(626, 30901, 4); }
public static string hym() { return hag[627] ?? hah(627, 30905, 67); }
/// <summary>
/// Width 206 from 30972 ends at 31178, where hyo starts with width 75.
/// </summary>
public static string hyn() { return hag[628] ?? hah(628, 30972, 206); }
public static string hyo() { return hag[629] ?? hah(629, 31178, 75); }
public static string hyp() { return hag[630] ?? hah(630, 31253, 4); }
/// <summary>
/// hyq and hys both have width 107, separated by hyr with width 4. So hyq runs 31257 to 31364, hyr
/// 31364 to 31368, and hys 31368 to 31475. Matching widths do not merge entries; each still has its
/// own index and start.
/// </summary>
public static string hyq() { return hag[631] ?? hah(631, 31257, 107); }
public static string hyr() { return hag[632] ?? hah(632, 31364, 4); }
public static string hys() { return hag[633] ?? hah(633, 31368, 107); }
public static string hyt() { return hag[634] ?? hah(634, 31475, 65); }
public static string hyu() { return hag[635] ?? hah(635, 31540, 15); }
public static string hyv() { return hag[636] ?? hah(636, 31555, 45); }
public static string hyw() { return hag[637] ?? hah(637, 31600, 58); }
public static string hyx() { return hag[638] ?? hah(638, 31658, 8); }
public static string hyy() { return hag[639] ?? hah(639, 31666, 61); }
public static string hyz() { return hag[640] ?? hah(640, 31727, 3); }
public static string hza() { return hag[641] ?? hah(641, 31730, 2); }
public static string hzb() { return hag[642] ?? hah(642, 31732, 53); }
public static string hzc() { return hag[643] ?? hah(643, 31785, 9); }
public static string hzd() { return hag[644] ?? hah(644, 31794, 29); }
public static string hze() { return hag[645] ?? hah(645, 31823, 38); }
public static string hzf() { return hag[646] ?? hah(646, 31861, 11); }
public static string hzg() { return hag[647] ?? hah(647, 31872, 53); }
public static string hzh() { return hag[648] ?? hah(648, 31925, 59); }
public static string hzi() { return hag[649] ?? hah(649, 31984, 72); }
public static string hzj() { return hag[650] ?? hah(650, 32056, 62); }
public static string hzk() { return hag[651] ?? hah(651, 32118, 42); }
public static string hzl() { return hag[652] ?? hah(652, 32160, 50); }
public static string hzm() { return hag[653] ?? hah(653, 32210, 68); }
public static string hzn() { return hag[654] ?? hah(654, 32278, 72); }
public static string hzo() { return hag[655] ?? hah(655, 32350, 70); }
public static string hzp() { return hag[656] ?? hah(656, 32420, 74); }
public static string hzq() { return hag[657] ?? hah(657, 32494, 56); }
public static string hzr() { return hag[658] ?? hah(658, 32550, 51); }
/// <summary>
/// hzs, hzt, hzu and hzv each have width 3. Their starts are 32601, 32604, 32607 and 32610, and hzw
/// begins at 32613.
/// </summary>
public static string hzs() { return hag[659] ?? hah(659, 32601, 3); }
public static string hzt() { return hag[660] ?? hah(660, 32604, 3); }
public static string hzu() { return hag[661] ?? hah(661, 32607, 3); }
public static string hzv() { return hag[662] ?? hah(662, 32610, 3); }
public static string hzw() { return hag[663] ?? hah(663, 32613, 24); }
public static string hzx() { return hag[664] ?? hah(664, 32637, 10); }
public static string hzy() { return hag[665] ?? hah(665, 32647, 66); }
public static string hzz() { return hag[666] ?? hah(666, 32713, 12); }
public static string iaa() { return hag[667] ?? hah(667, 32725, 94); }
public static string iab() { return hag[668] ?? hah(668, 32819, 8); }
public static string iac() { return hag[669] ?? hah(669, 32827, 35); }
public static string iad() { return hag[670] ?? hah(670, 32862, 26); }
public static string iae() { return hag[671] ?? hah(671, 32888, 7); }
public static string iaf() { return hag[672] ?? hah(672, 32895, 17); }
public static string iag() { return hag[673] ?? hah(673, 32912, 8); }
public static string iah() { return hag[674] ?? hah(674, 32920, 54); }
public static string iai() { return hag[675] ?? hah(675, 32974, 37); }
public static string iaj() { return hag[676] ?? hah(676, 33011, 12); }
public static string iak() { return hag[677] ?? hah(677, 33023, 66); }
public static string ial() { return hag[678] ?? hah(678, 33089, 68); }
public static string iam() { return hag[679] ?? hah(679, 33157, 3); }
public static string ian() { return hag[680] ?? hah(680, 33160, 2); }
public static string iao() { return hag[681] ?? hah(681, 33162, 28); }
public static string iap() { return hag[682] ?? hah(682, 33190, 7); }
public static string iaq() { return hag[683] ?? hah(683, 33197, 34); }
public static string iar() { return hag[684] ?? hah(684, 33231, 9); }
/// <summary>
/// Width-1 entries like ias at 33240 recur through the tail as well: ibg at 33614, ibk at 33665 and
/// ice at 34499.
/// </summary>
public static string ias() { return hag[685] ?? hah(685, 33240, 1); }
public static string iat() { return hag[686] ?? hah(686, 33241, 4); }
public static string iau() { return hag[687] ?? hah(687, 33245, 23); }
public static string iav() { return hag[688] ?? hah(688, 33268, 152); }
public static string iaw() { return hag[689] ?? hah(689, 33420, 21); }
public static string iax() { return hag[690] ?? hah(690, 33441, 38); }
public static string iay() { return hag[691] ?? hah(691, 33479, 2); }
public static string iaz() { return hag[692] ?? hah(692, 33481, 5); }
public static string iba() { return hag[693] ?? hah(693, 33486, 7); }
public static string ibb() { return hag[694] ?? hah(694, 33493, 29); }
public static string ibc() { return hag[695] ?? hah(695, 33522, 45); }
public static string ibd() { return hag[696] ?? hah(696, 33567, 5); }
public static string ibe() { return hag[697] ?? hah(697, 33572, 28); }
public static string ibf() { return hag[698] ?? hah(698, 33600, 14); }
public static string ibg() { return hag[699] ?? hah(699, 33614, 1); }
public static string ibh() { return hag[700] ?? hah(700, 33615, 14); }
public static string ibi() { return hag[701] ?? hah(701, 33629, 2); }
public static string ibj() { return hag[702] ?? hah(702, 33631, 34); }
public static string ibk() { return hag[703] ?? hah(703, 33665, 1); }
public static string ibl() { return hag[704] ?? hah(704, 33666, 26); }
public static string ibm() { return hag[705] ?? hah(705, 33692, 27); }
public static string ibn() { return hag[706] ?? hah(706, 33719, 7); }
public static string ibo() { return hag[707] ?? hah(707, 33726, 18); }
public static string ibp() { return hag[708] ?? hah(708, 33744, 63); }
public static string ibq() { return hag[709] ?? hah(709, 33807, 9); }
public static string ibr() { return hag[710] ?? hah(710, 33816, 14); }
public static string ibs() { return hag[711] ?? hah(711, 33830, 65); }
public static string ibt() { return hag[712] ?? hah(712, 33895, 52); }
public static string ibu() { return hag[713] ?? hah(713, 33947, 99); }
/// <summary>
/// ibu, ibv, ibw and ibx carry widths 99, 141, 157 and 118. Together they move the position from
/// 33947 to 34462, a span of 515.
/// </summary>
public static string ibv() { return hag[714] ?? hah(714, 34046, 141); }
public static string ibw() { return hag[715] ?? hah(715, 34187, 157); }
public static string ibx() { return hag[716] ?? hah(716, 34344, 118); }
public static string iby() { return hag[717] ?? hah(717, 34462, 2); }
public static string ibz() { return hag[718] ?? hah(718, 34464, 7); }
public static string ica() { return hag[719] ?? hah(719, 34471, 7); }
public static string icb() { return hag[720] ?? hah(720, 34478, 14); }
public static string icc() { return hag[721] ?? hah(721, 34492, 3); }
public static string icd() { return hag[722] ?? hah(722, 34495, 4); }
/// <summary>
/// ice has width 1 between icd (34495 + 4 = 34499) and icf at 34500. This shows the chain holds
/// even where single positions are handed out.
/// </summary>
public static string ice() { return hag[723] ?? hah(723, 34499, 1); }
public static string icf() { return hag[724] ?? hah(724, 34500, 3); }
public static string icg() { return hag[725] ?? hah(725, 34503, 4); }
public static string ich() { return hag[726] ?? hah(726, 34507, 17); }
public static string ici() { return hag[727] ?? hah(727, 34524, 3); }
public static string icj() { return hag[728] ?? hah(728, 34527, 82); }
public static string ick() { return hag[729] ?? hah(729, 34609, 14); }
public static string icl() { return hag[730] ?? hah(730, 34623, 11); }
public static string icm() { return hag[731] ?? hah(731, 34634, 12); }
public static string icn() { return hag[732] ?? hah(732, 34646, 17); }
public static string ico() { return hag[733] ?? hah(733, 34663, 9); }
public static string icp() { return hag[734] ?? hah(734, 34672, 9); }
public static string icq() { return hag[735] ?? hah(735, 34681, 11); }
public static string icr() { return hag[736] ?? hah(736, 34692, 10); }
public static string ics() { return hag[737] ?? hah(737, 34702, 11); }
/// <summary>
/// ict is the last entry: index 738, start 34713, width 21. It ends the covered range at 34713 + 21
/// = 34734. For this line to read its slot, hag needs at least 739 elements; a shorter array makes
/// hag[738] throw IndexOutOfRangeException. Any accessor added after this one would take index 739
/// and start 34734 to keep both sequences unbroken.
/// </summary>
public static string ict() { return hag[738] ?? hah(738, 34713, 21); }
    }
}
