/*
 * Provides 350 static string accessors, one for each slot from 1456 to 1805. Each accessor returns
 * entry i of hag and calls hah only when that entry is null, passing the same index plus two
 * numbers. Read as a start and a length, those numbers tile one unbroken range: each call's start
 * equals the previous start plus the previous length, from 75815 up to 95938, with no gap or
 * overlap. The accessors keep no state of their own and never write to hag, so no call order among
 * them is required, and any reuse of a result on later calls depends on hah.
 */
using System.IO.Compression;

namespace d
{
    internal partial class uc
    {
        /// <summary>
        /// This is the first slot in the file. Index 1456 appears twice, as the hag subscript and
        /// as hah's first argument, and every line below pairs its index the same way. The start
        /// 75815 plus the length 5 gives 75820, which is exactly where jel begins.
        /// </summary>
        public static string jek() { return hag[1456] ?? hah(1456, 75815, 5); }
        /// <summary>
        /// The ?? operator evaluates its right side only when the left side is null. So hah(1457,
        /// 75820, 121) runs only while hag[1457] holds null, and a non-null entry is returned after
        /// a single index lookup without reaching hah.
        /// </summary>
        public static string jel() { return hag[1457] ?? hah(1457, 75820, 121); }
        public static string jem() { return hag[1458] ?? hah(1458, 75941, 88); }
        public static string jen() { return hag[1459] ?? hah(1459, 76029, 5); }
        public static string jeo() { return hag[1460] ?? hah(1460, 76034, 127); }
        public static string jep() { return hag[1461] ?? hah(1461, 76161, 110); }
        public static string jeq() { return hag[1462] ?? hah(1462, 76271, 13); }
        /// <summary>
        /// Slot 1463 covers 76284 through 76448 inclusive, because 76284 + 165 = 76449, the next
        /// start. If one length is changed without shifting every later start by the same amount,
        /// neighbouring ranges would overlap or leave a gap.
        /// </summary>
        public static string jer() { return hag[1463] ?? hah(1463, 76284, 165); }
        public static string jes() { return hag[1464] ?? hah(1464, 76449, 72); }
        public static string jet() { return hag[1465] ?? hah(1465, 76521, 4); }
        public static string jeu() { return hag[1466] ?? hah(1466, 76525, 96); }
        public static string jev() { return hag[1467] ?? hah(1467, 76621, 73); }
        public static string jew() { return hag[1468] ?? hah(1468, 76694, 95); }
        public static string jex() { return hag[1469] ?? hah(1469, 76789, 73); }
        public static string jey() { return hag[1470] ?? hah(1470, 76862, 20); }
        public static string jez() { return hag[1471] ?? hah(1471, 76882, 114); }
        public static string jfa() { return hag[1472] ?? hah(1472, 76996, 70); }
        public static string jfb() { return hag[1473] ?? hah(1473, 77066, 22); }
        public static string jfc() { return hag[1474] ?? hah(1474, 77088, 153); }
        public static string jfd() { return hag[1475] ?? hah(1475, 77241, 83); }
        public static string jfe() { return hag[1476] ?? hah(1476, 77324, 146); }
        public static string jff() { return hag[1477] ?? hah(1477, 77470, 100); }
        public static string jfg() { return hag[1478] ?? hah(1478, 77570, 138); }
        public static string jfh() { return hag[1479] ?? hah(1479, 77708, 78); }
        public static string jfi() { return hag[1480] ?? hah(1480, 77786, 26); }
        /// <summary>
        /// Slot 1481 has the largest length in this opening block, 200. The next accessor, jfk,
        /// starts at exactly 77812 + 200 = 78012.
        /// </summary>
        public static string jfj() { return hag[1481] ?? hah(1481, 77812, 200); }
        public static string jfk() { return hag[1482] ?? hah(1482, 78012, 101); }
        public static string jfl() { return hag[1483] ?? hah(1483, 78113, 84); }
        public static string jfm() { return hag[1484] ?? hah(1484, 78197, 79); }
        public static string jfn() { return hag[1485] ?? hah(1485, 78276, 21); }
        public static string jfo() { return hag[1486] ?? hah(1486, 78297, 135); }
        public static string jfp() { return hag[1487] ?? hah(1487, 78432, 95); }
        public static string jfq() { return hag[1488] ?? hah(1488, 78527, 32); }
        public static string jfr() { return hag[1489] ?? hah(1489, 78559, 179); }
        public static string jfs() { return hag[1490] ?? hah(1490, 78738, 57); }
        public static string jft() { return hag[1491] ?? hah(1491, 78795, 126); }
        public static string jfu() { return hag[1492] ?? hah(1492, 78921, 79); }
        public static string jfv() { return hag[1493] ?? hah(1493, 79000, 78); }
        public static string jfw() { return hag[1494] ?? hah(1494, 79078, 50); }
        /// <summary>
        /// A length of 1 is allowed in this table. Slot 1495 covers only position 79128, and jfy
        /// starts on the very next value, 79129. Slots 1507 and 1590 are the other single-position
        /// entries in the file.
        /// </summary>
        public static string jfx() { return hag[1495] ?? hah(1495, 79128, 1); }
        public static string jfy() { return hag[1496] ?? hah(1496, 79129, 73); }
        public static string jfz() { return hag[1497] ?? hah(1497, 79202, 116); }
        /// <summary>
        /// Slot 1498 spans just two positions, 79318 and 79319, right after a length of 116.
        /// Because short and long ranges sit side by side, no slot can be assumed to share a size
        /// with its neighbours.
        /// </summary>
        public static string jga() { return hag[1498] ?? hah(1498, 79318, 2); }
        public static string jgb() { return hag[1499] ?? hah(1499, 79320, 88); }
        /// <summary>
        /// The slot numbers cross 1500 here with no change in pattern. The hag index and hah's
        /// first argument still rise together by one per accessor, and no slot is skipped or
        /// repeated anywhere from 1456 to 1805.
        /// </summary>
        public static string jgc() { return hag[1500] ?? hah(1500, 79408, 60); }
        public static string jgd() { return hag[1501] ?? hah(1501, 79468, 56); }
        public static string jge() { return hag[1502] ?? hah(1502, 79524, 89); }
        public static string jgf() { return hag[1503] ?? hah(1503, 79613, 113); }
        public static string jgg() { return hag[1504] ?? hah(1504, 79726, 121); }
        public static string jgh() { return hag[1505] ?? hah(1505, 79847, 32); }
        public static string jgi() { return hag[1506] ?? hah(1506, 79879, 102); }
        /// <summary>
        /// This is another single-position slot: 79981 alone, with jgk resuming at 79982. Inserting
        /// a new slot between two accessors would mean shifting every later start by the inserted
        /// length and renumbering every later index.
        /// </summary>
        public static string jgj() { return hag[1507] ?? hah(1507, 79981, 1); }
        public static string jgk() { return hag[1508] ?? hah(1508, 79982, 96); }
        public static string jgl() { return hag[1509] ?? hah(1509, 80078, 69); }
        public static string jgm() { return hag[1510] ?? hah(1510, 80147, 2); }
        public static string jgn() { return hag[1511] ?? hah(1511, 80149, 124); }
        public static string jgo() { return hag[1512] ?? hah(1512, 80273, 19); }
        public static string jgp() { return hag[1513] ?? hah(1513, 80292, 16); }
        public static string jgq() { return hag[1514] ?? hah(1514, 80308, 17); }
        public static string jgr() { return hag[1515] ?? hah(1515, 80325, 17); }
        public static string jgs() { return hag[1516] ?? hah(1516, 80342, 11); }
        public static string jgt() { return hag[1517] ?? hah(1517, 80353, 21); }
        public static string jgu() { return hag[1518] ?? hah(1518, 80374, 33); }
        public static string jgv() { return hag[1519] ?? hah(1519, 80407, 33); }
        public static string jgw() { return hag[1520] ?? hah(1520, 80440, 69); }
        public static string jgx() { return hag[1521] ?? hah(1521, 80509, 47); }
        public static string jgy() { return hag[1522] ?? hah(1522, 80556, 43); }
        public static string jgz() { return hag[1523] ?? hah(1523, 80599, 24); }
        public static string jha() { return hag[1524] ?? hah(1524, 80623, 33); }
        public static string jhb() { return hag[1525] ?? hah(1525, 80656, 57); }
        public static string jhc() { return hag[1526] ?? hah(1526, 80713, 34); }
        public static string jhd() { return hag[1527] ?? hah(1527, 80747, 58); }
        public static string jhe() { return hag[1528] ?? hah(1528, 80805, 11); }
        public static string jhf() { return hag[1529] ?? hah(1529, 80816, 31); }
        public static string jhg() { return hag[1530] ?? hah(1530, 80847, 11); }
        public static string jhh() { return hag[1531] ?? hah(1531, 80858, 46); }
        public static string jhi() { return hag[1532] ?? hah(1532, 80904, 19); }
        public static string jhj() { return hag[1533] ?? hah(1533, 80923, 10); }
        public static string jhk() { return hag[1534] ?? hah(1534, 80933, 32); }
        public static string jhl() { return hag[1535] ?? hah(1535, 80965, 21); }
        public static string jhm() { return hag[1536] ?? hah(1536, 80986, 16); }
        public static string jhn() { return hag[1537] ?? hah(1537, 81002, 17); }
        public static string jho() { return hag[1538] ?? hah(1538, 81019, 7); }
        public static string jhp() { return hag[1539] ?? hah(1539, 81026, 4); }
        public static string jhq() { return hag[1540] ?? hah(1540, 81030, 7); }
        public static string jhr() { return hag[1541] ?? hah(1541, 81037, 37); }
        public static string jhs() { return hag[1542] ?? hah(1542, 81074, 45); }
        public static string jht() { return hag[1543] ?? hah(1543, 81119, 58); }
        /// <summary>
        /// Slot 1544 covers only 81177 and 81178. Tracing back, the previous accessor starts at
        /// 81119 with length 58, and 81119 + 58 = 81177 lands exactly on this start.
        /// </summary>
        public static string jhu() { return hag[1544] ?? hah(1544, 81177, 2); }
        public static string jhv() { return hag[1545] ?? hah(1545, 81179, 32); }
        public static string jhw() { return hag[1546] ?? hah(1546, 81211, 88); }
        public static string jhx() { return hag[1547] ?? hah(1547, 81299, 80); }
        public static string jhy() { return hag[1548] ?? hah(1548, 81379, 55); }
        public static string jhz() { return hag[1549] ?? hah(1549, 81434, 10); }
        public static string jia() { return hag[1550] ?? hah(1550, 81444, 20); }
        public static string jib() { return hag[1551] ?? hah(1551, 81464, 5); }
        public static string jic() { return hag[1552] ?? hah(1552, 81469, 26); }
        public static string jid() { return hag[1553] ?? hah(1553, 81495, 44); }
        public static string jie() { return hag[1554] ?? hah(1554, 81539, 50); }
        public static string jif() { return hag[1555] ?? hah(1555, 81589, 80); }
        public static string jig() { return hag[1556] ?? hah(1556, 81669, 60); }
        public static string jih() { return hag[1557] ?? hah(1557, 81729, 104); }
        public static string jii() { return hag[1558] ?? hah(1558, 81833, 79); }
        public static string jij() { return hag[1559] ?? hah(1559, 81912, 113); }
        public static string jik() { return hag[1560] ?? hah(1560, 82025, 80); }
        public static string jil() { return hag[1561] ?? hah(1561, 82105, 13); }
        public static string jim() { return hag[1562] ?? hah(1562, 82118, 22); }
        public static string jin() { return hag[1563] ?? hah(1563, 82140, 32); }
        public static string jio() { return hag[1564] ?? hah(1564, 82172, 11); }
        public static string jip() { return hag[1565] ?? hah(1565, 82183, 10); }
        public static string jiq() { return hag[1566] ?? hah(1566, 82193, 17); }
        public static string jir() { return hag[1567] ?? hah(1567, 82210, 16); }
        public static string jis() { return hag[1568] ?? hah(1568, 82226, 10); }
        public static string jit() { return hag[1569] ?? hah(1569, 82236, 9); }
        public static string jiu() { return hag[1570] ?? hah(1570, 82245, 11); }
        /// <summary>
        /// jiv has the longest range in the file, 415 positions from 82256 to 82670. Its call still
        /// has the same shape as every other, so a range's length never changes how an accessor is
        /// written.
        /// </summary>
        public static string jiv() { return hag[1571] ?? hah(1571, 82256, 415); }
        public static string jiw() { return hag[1572] ?? hah(1572, 82671, 13); }
        public static string jix() { return hag[1573] ?? hah(1573, 82684, 52); }
        public static string jiy() { return hag[1574] ?? hah(1574, 82736, 63); }
        /// <summary>
        /// Slot 1575 starts at 82799 with length 233, and the next accessor, jja, starts at 83032.
        /// Since 82799 + 233 = 83032, checking this sum against the next line is a quick way to
        /// catch a mistyped start after an edit.
        /// </summary>
        public static string jiz() { return hag[1575] ?? hah(1575, 82799, 233); }
        public static string jja() { return hag[1576] ?? hah(1576, 83032, 29); }
        public static string jjb() { return hag[1577] ?? hah(1577, 83061, 14); }
        public static string jjc() { return hag[1578] ?? hah(1578, 83075, 54); }
        public static string jjd() { return hag[1579] ?? hah(1579, 83129, 10); }
        public static string jje() { return hag[1580] ?? hah(1580, 83139, 20); }
        public static string jjf() { return hag[1581] ?? hah(1581, 83159, 97); }
        public static string jjg() { return hag[1582] ?? hah(1582, 83256, 42); }
        public static string jjh() { return hag[1583] ?? hah(1583, 83298, 57); }
        public static string jji() { return hag[1584] ?? hah(1584, 83355, 37); }
        public static string jjj() { return hag[1585] ?? hah(1585, 83392, 65); }
        public static string jjk() { return hag[1586] ?? hah(1586, 83457, 29); }
        public static string jjl() { return hag[1587] ?? hah(1587, 83486, 5); }
        public static string jjm() { return hag[1588] ?? hah(1588, 83491, 20); }
        public static string jjn() { return hag[1589] ?? hah(1589, 83511, 15); }
        /// <summary>
        /// This is the third single-position slot in the file, covering only 83526. jjp begins at
        /// 83527, which keeps the tiling unbroken.
        /// </summary>
        public static string jjo() { return hag[1590] ?? hah(1590, 83526, 1); }
        public static string jjp() { return hag[1591] ?? hah(1591, 83527, 69); }
        public static string jjq() { return hag[1592] ?? hah(1592, 83596, 29); }
        public static string jjr() { return hag[1593] ?? hah(1593, 83625, 7); }
        public static string jjs() { return hag[1594] ?? hah(1594, 83632, 4); }
        public static string jjt() { return hag[1595] ?? hah(1595, 83636, 40); }
        public static string jju() { return hag[1596] ?? hah(1596, 83676, 7); }
        public static string jjv() { return hag[1597] ?? hah(1597, 83683, 8); }
        public static string jjw() { return hag[1598] ?? hah(1598, 83691, 26); }
        public static string jjx() { return hag[1599] ?? hah(1599, 83717, 4); }
        public static string jjy() { return hag[1600] ?? hah(1600, 83721, 8); }
        /// <summary>
        /// Around slot 1594 the lengths drop into a run of very small values: 4, 40, 7, 8, 26, 4,
        /// 8, 2. The starts still advance by exactly the previous length; here 83721 + 8 = 83729.
        /// </summary>
        public static string jjz() { return hag[1601] ?? hah(1601, 83729, 2); }
        public static string jka() { return hag[1602] ?? hah(1602, 83731, 5); }
        public static string jkb() { return hag[1603] ?? hah(1603, 83736, 8); }
        public static string jkc() { return hag[1604] ?? hah(1604, 83744, 5); }
        public static string jkd() { return hag[1605] ?? hah(1605, 83749, 21); }
        public static string jke() { return hag[1606] ?? hah(1606, 83770, 14); }
        public static string jkf() { return hag[1607] ?? hah(1607, 83784, 9); }
        /// <summary>
        /// Slots 1608, 1615 and 1617 each span three positions. For this one, 83793 + 3 = 83796,
        /// which is where jkh begins.
        /// </summary>
        public static string jkg() { return hag[1608] ?? hah(1608, 83793, 3); }
        public static string jkh() { return hag[1609] ?? hah(1609, 83796, 41); }
        public static string jki() { return hag[1610] ?? hah(1610, 83837, 59); }
        public static string jkj() { return hag[1611] ?? hah(1611, 83896, 9); }
        public static string jkk() { return hag[1612] ?? hah(1612, 83905, 11); }
        public static string jkl() { return hag[1613] ?? hah(1613, 83916, 15); }
        public static string jkm() { return hag[1614] ?? hah(1614, 83931, 11); }
        public static string jkn() { return hag[1615] ?? hah(1615, 83942, 3); }
        public static string jko() { return hag[1616] ?? hah(1616, 83945, 11); }
        public static string jkp() { return hag[1617] ?? hah(1617, 83956, 3); }
        public static string jkq() { return hag[1618] ?? hah(1618, 83959, 73); }
        public static string jkr() { return hag[1619] ?? hah(1619, 84032, 24); }
        public static string jks() { return hag[1620] ?? hah(1620, 84056, 55); }
        public static string jkt() { return hag[1621] ?? hah(1621, 84111, 26); }
        public static string jku() { return hag[1622] ?? hah(1622, 84137, 28); }
        public static string jkv() { return hag[1623] ?? hah(1623, 84165, 29); }
        public static string jkw() { return hag[1624] ?? hah(1624, 84194, 55); }
        public static string jkx() { return hag[1625] ?? hah(1625, 84249, 25); }
        /// <summary>
        /// The lengths climb back into triple digits here, first 102 and then 100. Slot 1626
        /// therefore ends just before 84376, and slot 1627 ends just before 84476.
        /// </summary>
        public static string jky() { return hag[1626] ?? hah(1626, 84274, 102); }
        public static string jkz() { return hag[1627] ?? hah(1627, 84376, 100); }
        public static string jla() { return hag[1628] ?? hah(1628, 84476, 78); }
        public static string jlb() { return hag[1629] ?? hah(1629, 84554, 88); }
        public static string jlc() { return hag[1630] ?? hah(1630, 84642, 65); }
        public static string jld() { return hag[1631] ?? hah(1631, 84707, 84); }
        public static string jle() { return hag[1632] ?? hah(1632, 84791, 87); }
        public static string jlf() { return hag[1633] ?? hah(1633, 84878, 31); }
        public static string jlg() { return hag[1634] ?? hah(1634, 84909, 38); }
        public static string jlh() { return hag[1635] ?? hah(1635, 84947, 71); }
        public static string jli() { return hag[1636] ?? hah(1636, 85018, 56); }
        public static string jlj() { return hag[1637] ?? hah(1637, 85074, 40); }
        public static string jlk() { return hag[1638] ?? hah(1638, 85114, 76); }
        public static string jll() { return hag[1639] ?? hah(1639, 85190, 55); }
        public static string jlm() { return hag[1640] ?? hah(1640, 85245, 63); }
        public static string jln() { return hag[1641] ?? hah(1641, 85308, 50); }
        public static string jlo() { return hag[1642] ?? hah(1642, 85358, 41); }
        public static string jlp() { return hag[1643] ?? hah(1643, 85399, 48); }
        public static string jlq() { return hag[1644] ?? hah(1644, 85447, 46); }
        public static string jlr() { return hag[1645] ?? hah(1645, 85493, 58); }
        public static string jls() { return hag[1646] ?? hah(1646, 85551, 42); }
        public static string jlt() { return hag[1647] ?? hah(1647, 85593, 58); }
        public static string jlu() { return hag[1648] ?? hah(1648, 85651, 51); }
        public static string jlv() { return hag[1649] ?? hah(1649, 85702, 51); }
        public static string jlw() { return hag[1650] ?? hah(1650, 85753, 61); }
        public static string jlx() { return hag[1651] ?? hah(1651, 85814, 53); }
        public static string jly() { return hag[1652] ?? hah(1652, 85867, 38); }
        public static string jlz() { return hag[1653] ?? hah(1653, 85905, 43); }
        public static string jma() { return hag[1654] ?? hah(1654, 85948, 79); }
        public static string jmb() { return hag[1655] ?? hah(1655, 86027, 39); }
        public static string jmc() { return hag[1656] ?? hah(1656, 86066, 16); }
        public static string jmd() { return hag[1657] ?? hah(1657, 86082, 63); }
        public static string jme() { return hag[1658] ?? hah(1658, 86145, 88); }
        public static string jmf() { return hag[1659] ?? hah(1659, 86233, 55); }
        public static string jmg() { return hag[1660] ?? hah(1660, 86288, 20); }
        public static string jmh() { return hag[1661] ?? hah(1661, 86308, 78); }
        public static string jmi() { return hag[1662] ?? hah(1662, 86386, 4); }
        /// <summary>
        /// This is the second-longest range in the file at 362 positions. 86390 + 362 = 86752, the
        /// start that jmk passes on the next line.
        /// </summary>
        public static string jmj() { return hag[1663] ?? hah(1663, 86390, 362); }
        public static string jmk() { return hag[1664] ?? hah(1664, 86752, 225); }
        public static string jml() { return hag[1665] ?? hah(1665, 86977, 25); }
        public static string jmm() { return hag[1666] ?? hah(1666, 87002, 6); }
        public static string jmn() { return hag[1667] ?? hah(1667, 87008, 64); }
        public static string jmo() { return hag[1668] ?? hah(1668, 87072, 220); }
        /// <summary>
        /// Between roughly slots 1663 and 1710, many lengths run into the hundreds, such as 255,
        /// 254, 288 and 337. The accessor code is the same as for the small ranges, so size is
        /// never a reason to treat one of them differently.
        /// </summary>
        public static string jmp() { return hag[1669] ?? hah(1669, 87292, 255); }
        public static string jmq() { return hag[1670] ?? hah(1670, 87547, 57); }
        public static string jmr() { return hag[1671] ?? hah(1671, 87604, 254); }
        public static string jms() { return hag[1672] ?? hah(1672, 87858, 217); }
        public static string jmt() { return hag[1673] ?? hah(1673, 88075, 79); }
        public static string jmu() { return hag[1674] ?? hah(1674, 88154, 149); }
        public static string jmv() { return hag[1675] ?? hah(1675, 88303, 40); }
        public static string jmw() { return hag[1676] ?? hah(1676, 88343, 179); }
        public static string jmx() { return hag[1677] ?? hah(1677, 88522, 90); }
        /// <summary>
        /// 88612 + 288 = 88900, which matches jmz's start. Any single line can be checked against
        /// its neighbour the same way, without reading the rest of the table.
        /// </summary>
        public static string jmy() { return hag[1678] ?? hah(1678, 88612, 288); }
        public static string jmz() { return hag[1679] ?? hah(1679, 88900, 210); }
        public static string jna() { return hag[1680] ?? hah(1680, 89110, 55); }
        public static string jnb() { return hag[1681] ?? hah(1681, 89165, 208); }
        public static string jnc() { return hag[1682] ?? hah(1682, 89373, 183); }
        public static string jnd() { return hag[1683] ?? hah(1683, 89556, 51); }
        public static string jne() { return hag[1684] ?? hah(1684, 89607, 43); }
        public static string jnf() { return hag[1685] ?? hah(1685, 89650, 95); }
        public static string jng() { return hag[1686] ?? hah(1686, 89745, 48); }
        public static string jnh() { return hag[1687] ?? hah(1687, 89793, 116); }
        public static string jni() { return hag[1688] ?? hah(1688, 89909, 65); }
        public static string jnj() { return hag[1689] ?? hah(1689, 89974, 214); }
        public static string jnk() { return hag[1690] ?? hah(1690, 90188, 188); }
        public static string jnl() { return hag[1691] ?? hah(1691, 90376, 25); }
        public static string jnm() { return hag[1692] ?? hah(1692, 90401, 62); }
        /// <summary>
        /// Every accessor returns string whatever the size of its range, and it passes back
        /// whatever hah yields unchanged. If hah yields null, the caller gets null, because ?? does
        /// not call hah a second time.
        /// </summary>
        public static string jnn() { return hag[1693] ?? hah(1693, 90463, 217); }
        public static string jno() { return hag[1694] ?? hah(1694, 90680, 193); }
        public static string jnp() { return hag[1695] ?? hah(1695, 90873, 98); }
        public static string jnq() { return hag[1696] ?? hah(1696, 90971, 41); }
        public static string jnr() { return hag[1697] ?? hah(1697, 91012, 45); }
        public static string jns() { return hag[1698] ?? hah(1698, 91057, 114); }
        public static string jnt() { return hag[1699] ?? hah(1699, 91171, 177); }
        public static string jnu() { return hag[1700] ?? hah(1700, 91348, 89); }
        public static string jnv() { return hag[1701] ?? hah(1701, 91437, 225); }
        public static string jnw() { return hag[1702] ?? hah(1702, 91662, 193); }
        public static string jnx() { return hag[1703] ?? hah(1703, 91855, 76); }
        public static string jny() { return hag[1704] ?? hah(1704, 91931, 158); }
        public static string jnz() { return hag[1705] ?? hah(1705, 92089, 89); }
        public static string joa() { return hag[1706] ?? hah(1706, 92178, 5); }
        public static string job() { return hag[1707] ?? hah(1707, 92183, 150); }
        /// <summary>
        /// Slot 1708 spans 337 positions, from 92333 through 92669. It is the third-largest range
        /// in the file, after 415 and 362.
        /// </summary>
        public static string joc() { return hag[1708] ?? hah(1708, 92333, 337); }
        public static string jod() { return hag[1709] ?? hah(1709, 92670, 177); }
        public static string joe() { return hag[1710] ?? hah(1710, 92847, 192); }
        public static string jof() { return hag[1711] ?? hah(1711, 93039, 33); }
        public static string jog() { return hag[1712] ?? hah(1712, 93072, 47); }
        public static string joh() { return hag[1713] ?? hah(1713, 93119, 83); }
        public static string joi() { return hag[1714] ?? hah(1714, 93202, 143); }
        public static string joj() { return hag[1715] ?? hah(1715, 93345, 17); }
        public static string jok() { return hag[1716] ?? hah(1716, 93362, 26); }
        public static string jol() { return hag[1717] ?? hah(1717, 93388, 105); }
        public static string jom() { return hag[1718] ?? hah(1718, 93493, 76); }
        public static string jon() { return hag[1719] ?? hah(1719, 93569, 49); }
        public static string joo() { return hag[1720] ?? hah(1720, 93618, 57); }
        /// <summary>
        /// This range of 229 positions ends at 93903, after which the lengths fall sharply. From
        /// joq onward, ranges of 4 to 27 positions dominate until about slot 1745.
        /// </summary>
        public static string jop() { return hag[1721] ?? hah(1721, 93675, 229); }
        public static string joq() { return hag[1722] ?? hah(1722, 93904, 13); }
        public static string jor() { return hag[1723] ?? hah(1723, 93917, 23); }
        public static string jos() { return hag[1724] ?? hah(1724, 93940, 26); }
        public static string jot() { return hag[1725] ?? hah(1725, 93966, 9); }
        public static string jou() { return hag[1726] ?? hah(1726, 93975, 21); }
        public static string jov() { return hag[1727] ?? hah(1727, 93996, 13); }
        public static string jow() { return hag[1728] ?? hah(1728, 94009, 21); }
        public static string jox() { return hag[1729] ?? hah(1729, 94030, 11); }
        public static string joy() { return hag[1730] ?? hah(1730, 94041, 13); }
        public static string joz() { return hag[1731] ?? hah(1731, 94054, 12); }
        public static string jpa() { return hag[1732] ?? hah(1732, 94066, 9); }
        /// <summary>
        /// This slot covers four positions, 94075 through 94078, and jpc picks up at 94079. Slots
        /// 1751 and 1733 are the four-position entries in this stretch.
        /// </summary>
        public static string jpb() { return hag[1733] ?? hah(1733, 94075, 4); }
        public static string jpc() { return hag[1734] ?? hah(1734, 94079, 50); }
        public static string jpd() { return hag[1735] ?? hah(1735, 94129, 49); }
        public static string jpe() { return hag[1736] ?? hah(1736, 94178, 12); }
        public static string jpf() { return hag[1737] ?? hah(1737, 94190, 27); }
        public static string jpg() { return hag[1738] ?? hah(1738, 94217, 17); }
        public static string jph() { return hag[1739] ?? hah(1739, 94234, 22); }
        public static string jpi() { return hag[1740] ?? hah(1740, 94256, 20); }
        public static string jpj() { return hag[1741] ?? hah(1741, 94276, 10); }
        public static string jpk() { return hag[1742] ?? hah(1742, 94286, 20); }
        public static string jpl() { return hag[1743] ?? hah(1743, 94306, 23); }
        public static string jpm() { return hag[1744] ?? hah(1744, 94329, 12); }
        public static string jpn() { return hag[1745] ?? hah(1745, 94341, 20); }
        public static string jpo() { return hag[1746] ?? hah(1746, 94361, 63); }
        public static string jpp() { return hag[1747] ?? hah(1747, 94424, 35); }
        public static string jpq() { return hag[1748] ?? hah(1748, 94459, 37); }
        public static string jpr() { return hag[1749] ?? hah(1749, 94496, 18); }
        public static string jps() { return hag[1750] ?? hah(1750, 94514, 23); }
        /// <summary>
        /// Slot 1751 has length 4, so 94537 + 4 = 94541 is jpu's start. jpw two lines down then
        /// jumps to 93 positions, again showing that neighbouring sizes are unrelated.
        /// </summary>
        public static string jpt() { return hag[1751] ?? hah(1751, 94537, 4); }
        public static string jpu() { return hag[1752] ?? hah(1752, 94541, 38); }
        public static string jpv() { return hag[1753] ?? hah(1753, 94579, 28); }
        public static string jpw() { return hag[1754] ?? hah(1754, 94607, 93); }
        public static string jpx() { return hag[1755] ?? hah(1755, 94700, 28); }
        public static string jpy() { return hag[1756] ?? hah(1756, 94728, 31); }
        public static string jpz() { return hag[1757] ?? hah(1757, 94759, 23); }
        public static string jqa() { return hag[1758] ?? hah(1758, 94782, 50); }
        public static string jqb() { return hag[1759] ?? hah(1759, 94832, 37); }
        public static string jqc() { return hag[1760] ?? hah(1760, 94869, 13); }
        /// <summary>
        /// 94882 + 5 = 94887, which is the start of jqe. Five is the smallest length in this
        /// closing block apart from the single-digit slots near 1777 and 1792.
        /// </summary>
        public static string jqd() { return hag[1761] ?? hah(1761, 94882, 5); }
        public static string jqe() { return hag[1762] ?? hah(1762, 94887, 13); }
        public static string jqf() { return hag[1763] ?? hah(1763, 94900, 34); }
        public static string jqg() { return hag[1764] ?? hah(1764, 94934, 34); }
        public static string jqh() { return hag[1765] ?? hah(1765, 94968, 26); }
        public static string jqi() { return hag[1766] ?? hah(1766, 94994, 19); }
        public static string jqj() { return hag[1767] ?? hah(1767, 95013, 12); }
        public static string jqk() { return hag[1768] ?? hah(1768, 95025, 9); }
        public static string jql() { return hag[1769] ?? hah(1769, 95034, 47); }
        public static string jqm() { return hag[1770] ?? hah(1770, 95081, 18); }
        public static string jqn() { return hag[1771] ?? hah(1771, 95099, 41); }
        public static string jqo() { return hag[1772] ?? hah(1772, 95140, 28); }
        public static string jqp() { return hag[1773] ?? hah(1773, 95168, 5); }
        public static string jqq() { return hag[1774] ?? hah(1774, 95173, 51); }
        public static string jqr() { return hag[1775] ?? hah(1775, 95224, 39); }
        public static string jqs() { return hag[1776] ?? hah(1776, 95263, 31); }
        /// <summary>
        /// Slot 1777 spans eight positions, 95294 through 95301. The next accessor, jqu, starts at
        /// 95302 as the running sum requires.
        /// </summary>
        public static string jqt() { return hag[1777] ?? hah(1777, 95294, 8); }
        public static string jqu() { return hag[1778] ?? hah(1778, 95302, 12); }
        public static string jqv() { return hag[1779] ?? hah(1779, 95314, 10); }
        public static string jqw() { return hag[1780] ?? hah(1780, 95324, 20); }
        public static string jqx() { return hag[1781] ?? hah(1781, 95344, 40); }
        public static string jqy() { return hag[1782] ?? hah(1782, 95384, 14); }
        public static string jqz() { return hag[1783] ?? hah(1783, 95398, 17); }
        public static string jra() { return hag[1784] ?? hah(1784, 95415, 48); }
        public static string jrb() { return hag[1785] ?? hah(1785, 95463, 24); }
        public static string jrc() { return hag[1786] ?? hah(1786, 95487, 31); }
        public static string jrd() { return hag[1787] ?? hah(1787, 95518, 10); }
        public static string jre() { return hag[1788] ?? hah(1788, 95528, 12); }
        public static string jrf() { return hag[1789] ?? hah(1789, 95540, 23); }
        public static string jrg() { return hag[1790] ?? hah(1790, 95563, 13); }
        public static string jrh() { return hag[1791] ?? hah(1791, 95576, 11); }
        /// <summary>
        /// The nine positions from 95587 end at 95595, and jrj starts at 95596. The short lengths
        /// in this region add up in the same way as the long ones earlier.
        /// </summary>
        public static string jri() { return hag[1792] ?? hah(1792, 95587, 9); }
        public static string jrj() { return hag[1793] ?? hah(1793, 95596, 7); }
        public static string jrk() { return hag[1794] ?? hah(1794, 95603, 26); }
        public static string jrl() { return hag[1795] ?? hah(1795, 95629, 31); }
        public static string jrm() { return hag[1796] ?? hah(1796, 95660, 28); }
        public static string jrn() { return hag[1797] ?? hah(1797, 95688, 36); }
        public static string jro() { return hag[1798] ?? hah(1798, 95724, 40); }
        public static string jrp() { return hag[1799] ?? hah(1799, 95764, 9); }
        /// <summary>
        /// Slot 1800 covers 63 positions, 95773 through 95835. The five accessors after it complete
        /// the run of consecutive indices.
        /// </summary>
        public static string jrq() { return hag[1800] ?? hah(1800, 95773, 63); }
        public static string jrr() { return hag[1801] ?? hah(1801, 95836, 39); }
        public static string jrs() { return hag[1802] ?? hah(1802, 95875, 19); }
        public static string jrt() { return hag[1803] ?? hah(1803, 95894, 13); }
        public static string jru() { return hag[1804] ?? hah(1804, 95907, 19); }
        /// <summary>
        /// This last accessor reads hag[1805], so hag must accept index 1805, or the lookup throws
        /// before hah is ever called. Its range ends at 95926 + 12 = 95938, the end of the whole
        /// run in this file.
        /// </summary>
        public static string jrv() { return hag[1805] ?? hah(1805, 95926, 12); }
    }
}
