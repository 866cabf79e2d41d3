/*
 * Serves 350 strings by slot number, with one parameterless static accessor per slot from 1806
 * through 2155, each accessor in file order taking the next slot. Each accessor reads its slot
 * from the shared indexed member hag and returns that entry when it is non-null. Only on a null
 * entry does it call hah with the slot number and two further integers. Those two integers are
 * laid out end to end: each accessor's second argument equals the previous accessor's second plus
 * its third, so together they cover 95938 up to 106126 with no gap or overlap. Nothing here writes
 * to hag, and the accessors need no call order among themselves.
 */
using System.Runtime.InteropServices;

namespace d
{
	internal partial class uc
	{
		/// <summary>
		/// jrw reads slot 1806, the first slot of this range. On a null entry it calls hah(1806,
		/// 95938, 19), and 95938 + 19 = 95957 is exactly the second argument jrx passes next.
		/// </summary>
		public static string jrw()
		{
			// The slot is read before any call to hah, so an entry already present in hag is
			// returned without calling hah at all; every accessor below repeats this two-step
			// shape.
			string text = uc.hag[1806];
			// The ?? operator tests only for null, so any non-null entry is returned as it stands.
			// If hah itself returns null, jrw returns null to its caller as well.
			return text ?? uc.hah(1806, 95938, 19);
		}

		/// <summary>
		/// jrx pairs slot 1807 with start 95957 and length 17. The index read from hag and the
		/// first argument to hah are the same number, and edits must keep them equal, or the
		/// accessor would check one slot and fall back for another.
		/// </summary>
		public static string jrx()
		{
			string text = uc.hag[1807];
			return text ?? uc.hah(1807, 95957, 17);
		}

		/// <summary>
		/// jry continues the chain: 95974 plus its length 39 gives 96013, the start jrz passes, so
		/// resizing one piece means shifting every start after it by the same amount.
		/// </summary>
		public static string jry()
		{
			string text = uc.hag[1808];
			return text ?? uc.hah(1808, 95974, 39);
		}

		/// <summary>
		/// jrz asks for 96 units from 96013, ending at 96109. Lengths vary per slot, from 1 up to
		/// 141 in this file, and nothing here checks them.
		/// </summary>
		public static string jrz()
		{
			string text = uc.hag[1809];
			return text ?? uc.hah(1809, 96013, 96);
		}

		/// <summary>
		/// jsa, slot 1810: 96109 + 37 = 96146. Neighbouring accessors differ only in these three
		/// numbers, so an edit that forgets one of them still compiles and silently breaks the
		/// chain.
		/// </summary>
		public static string jsa()
		{
			string text = uc.hag[1810];
			return text ?? uc.hah(1810, 96109, 37);
		}

		public static string jsb()
		{
			string text = uc.hag[1811];
			return text ?? uc.hah(1811, 96146, 41);
		}

		/// <summary>
		/// jsc reads slot 1812 and falls back with 32 units from 96187, ending at 96219, where jsd
		/// begins.
		/// </summary>
		public static string jsc()
		{
			string text = uc.hag[1812];
			return text ?? uc.hah(1812, 96187, 32);
		}

		public static string jsd()
		{
			string text = uc.hag[1813];
			return text ?? uc.hah(1813, 96219, 43);
		}

		public static string jse()
		{
			string text = uc.hag[1814];
			return text ?? uc.hah(1814, 96262, 34);
		}

		public static string jsf()
		{
			string text = uc.hag[1815];
			return text ?? uc.hah(1815, 96296, 26);
		}

		/// <summary>
		/// jsg covers 96322 to 96335 (13 units), and jsh after it takes only 3 units to 96338, so
		/// short and long pieces sit side by side in the same run.
		/// </summary>
		public static string jsg()
		{
			string text = uc.hag[1816];
			return text ?? uc.hah(1816, 96322, 13);
		}

		public static string jsh()
		{
			string text = uc.hag[1817];
			return text ?? uc.hah(1817, 96335, 3);
		}

		/// <summary>
		/// jsi, slot 1818: 96338 + 89 = 96427. The fallback runs again on every call while the hag
		/// entry stays null, since this method never stores the result.
		/// </summary>
		public static string jsi()
		{
			string text = uc.hag[1818];
			return text ?? uc.hah(1818, 96338, 89);
		}

		public static string jsj()
		{
			string text = uc.hag[1819];
			return text ?? uc.hah(1819, 96427, 44);
		}

		/// <summary>
		/// jsk asks for 92 units from 96471; 96471 + 92 = 96563, the start of jsl.
		/// </summary>
		public static string jsk()
		{
			string text = uc.hag[1820];
			return text ?? uc.hah(1820, 96471, 92);
		}

		public static string jsl()
		{
			string text = uc.hag[1821];
			return text ?? uc.hah(1821, 96563, 18);
		}

		public static string jsm()
		{
			string text = uc.hag[1822];
			return text ?? uc.hah(1822, 96581, 71);
		}

		public static string jsn()
		{
			string text = uc.hag[1823];
			return text ?? uc.hah(1823, 96652, 23);
		}

		/// <summary>
		/// jso, slot 1824, spans 65 units: 96675 + 65 = 96740, where jsp starts.
		/// </summary>
		public static string jso()
		{
			string text = uc.hag[1824];
			return text ?? uc.hah(1824, 96675, 65);
		}

		public static string jsp()
		{
			string text = uc.hag[1825];
			return text ?? uc.hah(1825, 96740, 29);
		}

		public static string jsq()
		{
			string text = uc.hag[1826];
			return text ?? uc.hah(1826, 96769, 42);
		}

		public static string jsr()
		{
			string text = uc.hag[1827];
			// For slot 1827 the fallback asks for only 7 units, 96811 to 96818.
			return text ?? uc.hah(1827, 96811, 7);
		}

		public static string jss()
		{
			string text = uc.hag[1828];
			return text ?? uc.hah(1828, 96818, 63);
		}

		/// <summary>
		/// jst, slot 1829, spans 96881 to 96956 (75 units), and jsu then takes 73 more to 97029.
		/// </summary>
		public static string jst()
		{
			string text = uc.hag[1829];
			return text ?? uc.hah(1829, 96881, 75);
		}

		public static string jsu()
		{
			string text = uc.hag[1830];
			return text ?? uc.hah(1830, 96956, 73);
		}

		public static string jsv()
		{
			string text = uc.hag[1831];
			return text ?? uc.hah(1831, 97029, 44);
		}

		public static string jsw()
		{
			string text = uc.hag[1832];
			return text ?? uc.hah(1832, 97073, 29);
		}

		public static string jsx()
		{
			string text = uc.hag[1833];
			return text ?? uc.hah(1833, 97102, 83);
		}

		public static string jsy()
		{
			string text = uc.hag[1834];
			return text ?? uc.hah(1834, 97185, 65);
		}

		/// <summary>
		/// jsz, slot 1835, is another 7-unit piece: 97250 + 7 = 97257.
		/// </summary>
		public static string jsz()
		{
			string text = uc.hag[1835];
			return text ?? uc.hah(1835, 97250, 7);
		}

		/// <summary>
		/// jta, slot 1836, takes 74 units from 97257 and ends at 97331, where jtb's 8-unit piece
		/// begins.
		/// </summary>
		public static string jta()
		{
			string text = uc.hag[1836];
			return text ?? uc.hah(1836, 97257, 74);
		}

		public static string jtb()
		{
			string text = uc.hag[1837];
			return text ?? uc.hah(1837, 97331, 8);
		}

		public static string jtc()
		{
			string text = uc.hag[1838];
			return text ?? uc.hah(1838, 97339, 34);
		}

		/// <summary>
		/// jtd reaches 95 units, from 97373 to 97468, among the longer fallback lengths in this
		/// file.
		/// </summary>
		public static string jtd()
		{
			string text = uc.hag[1839];
			return text ?? uc.hah(1839, 97373, 95);
		}

		public static string jte()
		{
			string text = uc.hag[1840];
			return text ?? uc.hah(1840, 97468, 25);
		}

		public static string jtf()
		{
			string text = uc.hag[1841];
			return text ?? uc.hah(1841, 97493, 9);
		}

		public static string jtg()
		{
			string text = uc.hag[1842];
			return text ?? uc.hah(1842, 97502, 88);
		}

		/// <summary>
		/// jth, slot 1843, asks for 140 units: 97590 + 140 = 97730, the start jti passes.
		/// </summary>
		public static string jth()
		{
			string text = uc.hag[1843];
			return text ?? uc.hah(1843, 97590, 140);
		}

		public static string jti()
		{
			string text = uc.hag[1844];
			return text ?? uc.hah(1844, 97730, 74);
		}

		/// <summary>
		/// jtj, slot 1845, takes 105 units from 97804 to 97909.
		/// </summary>
		public static string jtj()
		{
			string text = uc.hag[1845];
			return text ?? uc.hah(1845, 97804, 105);
		}

		public static string jtk()
		{
			string text = uc.hag[1846];
			return text ?? uc.hah(1846, 97909, 42);
		}

		public static string jtl()
		{
			string text = uc.hag[1847];
			return text ?? uc.hah(1847, 97951, 26);
		}

		public static string jtm()
		{
			string text = uc.hag[1848];
			return text ?? uc.hah(1848, 97977, 23);
		}

		public static string jtn()
		{
			string text = uc.hag[1849];
			return text ?? uc.hah(1849, 98000, 21);
		}

		public static string jto()
		{
			string text = uc.hag[1850];
			return text ?? uc.hah(1850, 98021, 19);
		}

		/// <summary>
		/// jtp has the largest third argument in this file, 141. From 98040 it ends at 98181, where
		/// jtq starts.
		/// </summary>
		public static string jtp()
		{
			string text = uc.hag[1851];
			return text ?? uc.hah(1851, 98040, 141);
		}

		public static string jtq()
		{
			string text = uc.hag[1852];
			return text ?? uc.hah(1852, 98181, 25);
		}

		public static string jtr()
		{
			string text = uc.hag[1853];
			return text ?? uc.hah(1853, 98206, 47);
		}

		public static string jts()
		{
			string text = uc.hag[1854];
			return text ?? uc.hah(1854, 98253, 16);
		}

		public static string jtt()
		{
			string text = uc.hag[1855];
			return text ?? uc.hah(1855, 98269, 19);
		}

		public static string jtu()
		{
			string text = uc.hag[1856];
			return text ?? uc.hah(1856, 98288, 6);
		}

		public static string jtv()
		{
			string text = uc.hag[1857];
			return text ?? uc.hah(1857, 98294, 61);
		}

		/// <summary>
		/// jtw, slot 1858, asks for only 2 units, 98355 to 98357. A length this small still goes
		/// through the same null check and call.
		/// </summary>
		public static string jtw()
		{
			string text = uc.hag[1858];
			return text ?? uc.hah(1858, 98355, 2);
		}

		public static string jtx()
		{
			string text = uc.hag[1859];
			return text ?? uc.hah(1859, 98357, 16);
		}

		public static string jty()
		{
			string text = uc.hag[1860];
			return text ?? uc.hah(1860, 98373, 10);
		}

		/// <summary>
		/// jtz takes 111 units, from 98383 to 98494.
		/// </summary>
		public static string jtz()
		{
			string text = uc.hag[1861];
			return text ?? uc.hah(1861, 98383, 111);
		}

		/// <summary>
		/// jua, slot 1862: 98494 + 53 = 98547, the start of jub's 7-unit piece.
		/// </summary>
		public static string jua()
		{
			string text = uc.hag[1862];
			return text ?? uc.hah(1862, 98494, 53);
		}

		public static string jub()
		{
			string text = uc.hag[1863];
			return text ?? uc.hah(1863, 98547, 7);
		}

		public static string juc()
		{
			string text = uc.hag[1864];
			return text ?? uc.hah(1864, 98554, 14);
		}

		public static string jud()
		{
			string text = uc.hag[1865];
			return text ?? uc.hah(1865, 98568, 26);
		}

		public static string jue()
		{
			string text = uc.hag[1866];
			return text ?? uc.hah(1866, 98594, 23);
		}

		public static string juf()
		{
			string text = uc.hag[1867];
			return text ?? uc.hah(1867, 98617, 55);
		}

		public static string jug()
		{
			string text = uc.hag[1868];
			return text ?? uc.hah(1868, 98672, 48);
		}

		public static string juh()
		{
			string text = uc.hag[1869];
			return text ?? uc.hah(1869, 98720, 52);
		}

		public static string jui()
		{
			string text = uc.hag[1870];
			return text ?? uc.hah(1870, 98772, 60);
		}

		public static string juj()
		{
			string text = uc.hag[1871];
			return text ?? uc.hah(1871, 98832, 81);
		}

		/// <summary>
		/// juk, slot 1872, takes 61 units from 98913 and ends at 98974.
		/// </summary>
		public static string juk()
		{
			string text = uc.hag[1872];
			return text ?? uc.hah(1872, 98913, 61);
		}

		public static string jul()
		{
			string text = uc.hag[1873];
			return text ?? uc.hah(1873, 98974, 63);
		}

		public static string jum()
		{
			string text = uc.hag[1874];
			return text ?? uc.hah(1874, 99037, 64);
		}

		public static string jun()
		{
			string text = uc.hag[1875];
			return text ?? uc.hah(1875, 99101, 73);
		}

		public static string juo()
		{
			string text = uc.hag[1876];
			return text ?? uc.hah(1876, 99174, 81);
		}

		/// <summary>
		/// jup ends at 99337 (99255 + 82), which is where a run of three 6-unit accessors begins.
		/// </summary>
		public static string jup()
		{
			string text = uc.hag[1877];
			return text ?? uc.hah(1877, 99255, 82);
		}

		/// <summary>
		/// juq, jur and jus all pass length 6, at 99337, 99343 and 99349. Equal lengths still give
		/// distinct starts because each start is the previous start plus 6.
		/// </summary>
		public static string juq()
		{
			string text = uc.hag[1878];
			return text ?? uc.hah(1878, 99337, 6);
		}

		public static string jur()
		{
			string text = uc.hag[1879];
			return text ?? uc.hah(1879, 99343, 6);
		}

		public static string jus()
		{
			string text = uc.hag[1880];
			return text ?? uc.hah(1880, 99349, 6);
		}

		/// <summary>
		/// jut follows that run at 99349 + 6 = 99355 and asks for 17 units.
		/// </summary>
		public static string jut()
		{
			string text = uc.hag[1881];
			return text ?? uc.hah(1881, 99355, 17);
		}

		public static string juu()
		{
			string text = uc.hag[1882];
			return text ?? uc.hah(1882, 99372, 10);
		}

		public static string juv()
		{
			string text = uc.hag[1883];
			return text ?? uc.hah(1883, 99382, 27);
		}

		public static string juw()
		{
			string text = uc.hag[1884];
			return text ?? uc.hah(1884, 99409, 44);
		}

		public static string jux()
		{
			string text = uc.hag[1885];
			return text ?? uc.hah(1885, 99453, 26);
		}

		public static string juy()
		{
			string text = uc.hag[1886];
			return text ?? uc.hah(1886, 99479, 42);
		}

		public static string juz()
		{
			string text = uc.hag[1887];
			return text ?? uc.hah(1887, 99521, 17);
		}

		/// <summary>
		/// jva, slot 1888, spans 99538 to 99583 (45 units).
		/// </summary>
		public static string jva()
		{
			string text = uc.hag[1888];
			return text ?? uc.hah(1888, 99538, 45);
		}

		public static string jvb()
		{
			string text = uc.hag[1889];
			return text ?? uc.hah(1889, 99583, 54);
		}

		public static string jvc()
		{
			string text = uc.hag[1890];
			return text ?? uc.hah(1890, 99637, 22);
		}

		public static string jvd()
		{
			string text = uc.hag[1891];
			return text ?? uc.hah(1891, 99659, 6);
		}

		public static string jve()
		{
			string text = uc.hag[1892];
			return text ?? uc.hah(1892, 99665, 12);
		}

		public static string jvf()
		{
			string text = uc.hag[1893];
			return text ?? uc.hah(1893, 99677, 20);
		}

		public static string jvg()
		{
			string text = uc.hag[1894];
			return text ?? uc.hah(1894, 99697, 9);
		}

		public static string jvh()
		{
			string text = uc.hag[1895];
			return text ?? uc.hah(1895, 99706, 29);
		}

		public static string jvi()
		{
			string text = uc.hag[1896];
			return text ?? uc.hah(1896, 99735, 15);
		}

		public static string jvj()
		{
			string text = uc.hag[1897];
			return text ?? uc.hah(1897, 99750, 26);
		}

		public static string jvk()
		{
			string text = uc.hag[1898];
			return text ?? uc.hah(1898, 99776, 10);
		}

		public static string jvl()
		{
			string text = uc.hag[1899];
			return text ?? uc.hah(1899, 99786, 8);
		}

		/// <summary>
		/// jvm reads slot 1900 and starts at 99794. The start cannot be computed from the slot
		/// alone, since it is the running sum of varying lengths, so both numbers are written out
		/// in each accessor.
		/// </summary>
		public static string jvm()
		{
			string text = uc.hag[1900];
			return text ?? uc.hah(1900, 99794, 13);
		}

		public static string jvn()
		{
			string text = uc.hag[1901];
			return text ?? uc.hah(1901, 99807, 17);
		}

		public static string jvo()
		{
			string text = uc.hag[1902];
			return text ?? uc.hah(1902, 99824, 16);
		}

		public static string jvp()
		{
			string text = uc.hag[1903];
			return text ?? uc.hah(1903, 99840, 25);
		}

		public static string jvq()
		{
			string text = uc.hag[1904];
			return text ?? uc.hah(1904, 99865, 36);
		}

		/// <summary>
		/// jvr, slot 1905, takes 85 units: 99901 + 85 = 99986.
		/// </summary>
		public static string jvr()
		{
			string text = uc.hag[1905];
			return text ?? uc.hah(1905, 99901, 85);
		}

		/// <summary>
		/// jvs and jvt both ask for 60 units: 99986 + 60 = 100046 and 100046 + 60 = 100106.
		/// </summary>
		public static string jvs()
		{
			string text = uc.hag[1906];
			return text ?? uc.hah(1906, 99986, 60);
		}

		/// <summary>
		/// From jvt on, the start passes 100000. These values stay ordinary int arguments far below
		/// int.MaxValue, so the growth needs no change of type.
		/// </summary>
		public static string jvt()
		{
			string text = uc.hag[1907];
			return text ?? uc.hah(1907, 100046, 60);
		}

		public static string jvu()
		{
			string text = uc.hag[1908];
			return text ?? uc.hah(1908, 100106, 29);
		}

		public static string jvv()
		{
			string text = uc.hag[1909];
			return text ?? uc.hah(1909, 100135, 27);
		}

		public static string jvw()
		{
			string text = uc.hag[1910];
			return text ?? uc.hah(1910, 100162, 38);
		}

		public static string jvx()
		{
			string text = uc.hag[1911];
			return text ?? uc.hah(1911, 100200, 16);
		}

		public static string jvy()
		{
			string text = uc.hag[1912];
			return text ?? uc.hah(1912, 100216, 31);
		}

		public static string jvz()
		{
			string text = uc.hag[1913];
			return text ?? uc.hah(1913, 100247, 31);
		}

		public static string jwa()
		{
			string text = uc.hag[1914];
			return text ?? uc.hah(1914, 100278, 44);
		}

		public static string jwb()
		{
			string text = uc.hag[1915];
			return text ?? uc.hah(1915, 100322, 47);
		}

		/// <summary>
		/// jwc, slot 1916, spans 100369 to 100440 (71 units).
		/// </summary>
		public static string jwc()
		{
			string text = uc.hag[1916];
			return text ?? uc.hah(1916, 100369, 71);
		}

		public static string jwd()
		{
			string text = uc.hag[1917];
			return text ?? uc.hah(1917, 100440, 60);
		}

		public static string jwe()
		{
			string text = uc.hag[1918];
			return text ?? uc.hah(1918, 100500, 28);
		}

		public static string jwf()
		{
			string text = uc.hag[1919];
			return text ?? uc.hah(1919, 100528, 46);
		}

		public static string jwg()
		{
			string text = uc.hag[1920];
			return text ?? uc.hah(1920, 100574, 48);
		}

		public static string jwh()
		{
			string text = uc.hag[1921];
			return text ?? uc.hah(1921, 100622, 49);
		}

		/// <summary>
		/// jwi, slot 1922, is an 11-unit piece from 100671 to 100682.
		/// </summary>
		public static string jwi()
		{
			string text = uc.hag[1922];
			return text ?? uc.hah(1922, 100671, 11);
		}

		public static string jwj()
		{
			string text = uc.hag[1923];
			return text ?? uc.hah(1923, 100682, 43);
		}

		public static string jwk()
		{
			string text = uc.hag[1924];
			return text ?? uc.hah(1924, 100725, 12);
		}

		public static string jwl()
		{
			string text = uc.hag[1925];
			return text ?? uc.hah(1925, 100737, 45);
		}

		public static string jwm()
		{
			string text = uc.hag[1926];
			return text ?? uc.hah(1926, 100782, 25);
		}

		public static string jwn()
		{
			string text = uc.hag[1927];
			return text ?? uc.hah(1927, 100807, 45);
		}

		public static string jwo()
		{
			string text = uc.hag[1928];
			return text ?? uc.hah(1928, 100852, 54);
		}

		public static string jwp()
		{
			string text = uc.hag[1929];
			return text ?? uc.hah(1929, 100906, 25);
		}

		public static string jwq()
		{
			string text = uc.hag[1930];
			return text ?? uc.hah(1930, 100931, 12);
		}

		public static string jwr()
		{
			string text = uc.hag[1931];
			return text ?? uc.hah(1931, 100943, 22);
		}

		public static string jws()
		{
			string text = uc.hag[1932];
			return text ?? uc.hah(1932, 100965, 14);
		}

		public static string jwt()
		{
			string text = uc.hag[1933];
			return text ?? uc.hah(1933, 100979, 22);
		}

		public static string jwu()
		{
			string text = uc.hag[1934];
			return text ?? uc.hah(1934, 101001, 12);
		}

		public static string jwv()
		{
			string text = uc.hag[1935];
			return text ?? uc.hah(1935, 101013, 43);
		}

		/// <summary>
		/// jww asks for just 4 units, 101056 to 101060.
		/// </summary>
		public static string jww()
		{
			string text = uc.hag[1936];
			return text ?? uc.hah(1936, 101056, 4);
		}

		public static string jwx()
		{
			string text = uc.hag[1937];
			return text ?? uc.hah(1937, 101060, 47);
		}

		public static string jwy()
		{
			string text = uc.hag[1938];
			return text ?? uc.hah(1938, 101107, 19);
		}

		/// <summary>
		/// jwz, slot 1939, takes 57 units: 101126 + 57 = 101183.
		/// </summary>
		public static string jwz()
		{
			string text = uc.hag[1939];
			return text ?? uc.hah(1939, 101126, 57);
		}

		public static string jxa()
		{
			string text = uc.hag[1940];
			return text ?? uc.hah(1940, 101183, 45);
		}

		public static string jxb()
		{
			string text = uc.hag[1941];
			return text ?? uc.hah(1941, 101228, 56);
		}

		public static string jxc()
		{
			string text = uc.hag[1942];
			return text ?? uc.hah(1942, 101284, 22);
		}

		public static string jxd()
		{
			string text = uc.hag[1943];
			return text ?? uc.hah(1943, 101306, 14);
		}

		public static string jxe()
		{
			string text = uc.hag[1944];
			return text ?? uc.hah(1944, 101320, 21);
		}

		public static string jxf()
		{
			string text = uc.hag[1945];
			return text ?? uc.hah(1945, 101341, 21);
		}

		public static string jxg()
		{
			string text = uc.hag[1946];
			return text ?? uc.hah(1946, 101362, 19);
		}

		public static string jxh()
		{
			string text = uc.hag[1947];
			return text ?? uc.hah(1947, 101381, 24);
		}

		public static string jxi()
		{
			string text = uc.hag[1948];
			return text ?? uc.hah(1948, 101405, 10);
		}

		public static string jxj()
		{
			string text = uc.hag[1949];
			return text ?? uc.hah(1949, 101415, 15);
		}

		public static string jxk()
		{
			string text = uc.hag[1950];
			return text ?? uc.hah(1950, 101430, 16);
		}

		public static string jxl()
		{
			string text = uc.hag[1951];
			return text ?? uc.hah(1951, 101446, 14);
		}

		public static string jxm()
		{
			string text = uc.hag[1952];
			return text ?? uc.hah(1952, 101460, 14);
		}

		public static string jxn()
		{
			string text = uc.hag[1953];
			return text ?? uc.hah(1953, 101474, 12);
		}

		/// <summary>
		/// jxo and jxp each take 10 units, at 101486 and 101496, ending at 101506.
		/// </summary>
		public static string jxo()
		{
			string text = uc.hag[1954];
			return text ?? uc.hah(1954, 101486, 10);
		}

		public static string jxp()
		{
			string text = uc.hag[1955];
			return text ?? uc.hah(1955, 101496, 10);
		}

		public static string jxq()
		{
			string text = uc.hag[1956];
			return text ?? uc.hah(1956, 101506, 16);
		}

		public static string jxr()
		{
			string text = uc.hag[1957];
			return text ?? uc.hah(1957, 101522, 13);
		}

		public static string jxs()
		{
			string text = uc.hag[1958];
			return text ?? uc.hah(1958, 101535, 18);
		}

		public static string jxt()
		{
			string text = uc.hag[1959];
			return text ?? uc.hah(1959, 101553, 21);
		}

		public static string jxu()
		{
			string text = uc.hag[1960];
			return text ?? uc.hah(1960, 101574, 28);
		}

		public static string jxv()
		{
			string text = uc.hag[1961];
			return text ?? uc.hah(1961, 101602, 35);
		}

		public static string jxw()
		{
			string text = uc.hag[1962];
			return text ?? uc.hah(1962, 101637, 5);
		}

		public static string jxx()
		{
			string text = uc.hag[1963];
			return text ?? uc.hah(1963, 101642, 20);
		}

		public static string jxy()
		{
			string text = uc.hag[1964];
			return text ?? uc.hah(1964, 101662, 38);
		}

		/// <summary>
		/// jxz, jya and jyb each ask for 3 units, at 101700, 101703 and 101706, and jyc picks up at
		/// 101709.
		/// </summary>
		public static string jxz()
		{
			string text = uc.hag[1965];
			return text ?? uc.hah(1965, 101700, 3);
		}

		public static string jya()
		{
			string text = uc.hag[1966];
			return text ?? uc.hah(1966, 101703, 3);
		}

		public static string jyb()
		{
			string text = uc.hag[1967];
			return text ?? uc.hah(1967, 101706, 3);
		}

		public static string jyc()
		{
			string text = uc.hag[1968];
			return text ?? uc.hah(1968, 101709, 7);
		}

		public static string jyd()
		{
			string text = uc.hag[1969];
			return text ?? uc.hah(1969, 101716, 11);
		}

		public static string jye()
		{
			string text = uc.hag[1970];
			return text ?? uc.hah(1970, 101727, 21);
		}

		public static string jyf()
		{
			string text = uc.hag[1971];
			return text ?? uc.hah(1971, 101748, 10);
		}

		public static string jyg()
		{
			string text = uc.hag[1972];
			return text ?? uc.hah(1972, 101758, 20);
		}

		public static string jyh()
		{
			string text = uc.hag[1973];
			return text ?? uc.hah(1973, 101778, 9);
		}

		public static string jyi()
		{
			string text = uc.hag[1974];
			return text ?? uc.hah(1974, 101787, 10);
		}

		public static string jyj()
		{
			string text = uc.hag[1975];
			return text ?? uc.hah(1975, 101797, 22);
		}

		/// <summary>
		/// jyk, slot 1976, takes 57 units from 101819 to 101876.
		/// </summary>
		public static string jyk()
		{
			string text = uc.hag[1976];
			return text ?? uc.hah(1976, 101819, 57);
		}

		public static string jyl()
		{
			string text = uc.hag[1977];
			return text ?? uc.hah(1977, 101876, 14);
		}

		/// <summary>
		/// jym asks for 134 units from 101890, ending at 102024, where jyn starts.
		/// </summary>
		public static string jym()
		{
			string text = uc.hag[1978];
			return text ?? uc.hah(1978, 101890, 134);
		}

		public static string jyn()
		{
			string text = uc.hag[1979];
			return text ?? uc.hah(1979, 102024, 45);
		}

		public static string jyo()
		{
			string text = uc.hag[1980];
			return text ?? uc.hah(1980, 102069, 27);
		}

		/// <summary>
		/// jyp and jyq take 109 and 106 units back to back: 102096 + 109 = 102205, and 102205 + 106
		/// = 102311.
		/// </summary>
		public static string jyp()
		{
			string text = uc.hag[1981];
			return text ?? uc.hah(1981, 102096, 109);
		}

		public static string jyq()
		{
			string text = uc.hag[1982];
			return text ?? uc.hah(1982, 102205, 106);
		}

		public static string jyr()
		{
			string text = uc.hag[1983];
			return text ?? uc.hah(1983, 102311, 35);
		}

		public static string jys()
		{
			string text = uc.hag[1984];
			return text ?? uc.hah(1984, 102346, 81);
		}

		public static string jyt()
		{
			string text = uc.hag[1985];
			return text ?? uc.hah(1985, 102427, 62);
		}

		public static string jyu()
		{
			string text = uc.hag[1986];
			return text ?? uc.hah(1986, 102489, 30);
		}

		public static string jyv()
		{
			string text = uc.hag[1987];
			return text ?? uc.hah(1987, 102519, 45);
		}

		public static string jyw()
		{
			string text = uc.hag[1988];
			return text ?? uc.hah(1988, 102564, 30);
		}

		public static string jyx()
		{
			string text = uc.hag[1989];
			return text ?? uc.hah(1989, 102594, 11);
		}

		public static string jyy()
		{
			string text = uc.hag[1990];
			return text ?? uc.hah(1990, 102605, 57);
		}

		/// <summary>
		/// jyz, slot 1991, asks for 3 units from 102662.
		/// </summary>
		public static string jyz()
		{
			string text = uc.hag[1991];
			return text ?? uc.hah(1991, 102662, 3);
		}

		public static string jza()
		{
			string text = uc.hag[1992];
			return text ?? uc.hah(1992, 102665, 18);
		}

		public static string jzb()
		{
			string text = uc.hag[1993];
			return text ?? uc.hah(1993, 102683, 12);
		}

		public static string jzc()
		{
			string text = uc.hag[1994];
			return text ?? uc.hah(1994, 102695, 21);
		}

		/// <summary>
		/// jzd, slot 1995: 102716 + 38 = 102754, where jze begins.
		/// </summary>
		public static string jzd()
		{
			string text = uc.hag[1995];
			return text ?? uc.hah(1995, 102716, 38);
		}

		public static string jze()
		{
			string text = uc.hag[1996];
			return text ?? uc.hah(1996, 102754, 40);
		}

		public static string jzf()
		{
			string text = uc.hag[1997];
			return text ?? uc.hah(1997, 102794, 56);
		}

		public static string jzg()
		{
			string text = uc.hag[1998];
			return text ?? uc.hah(1998, 102850, 34);
		}

		public static string jzh()
		{
			string text = uc.hag[1999];
			return text ?? uc.hah(1999, 102884, 33);
		}

		/// <summary>
		/// jzi handles slot 2000. A null entry at hag[2000] leads to hah(2000, 102917, 27), ending
		/// at 102944.
		/// </summary>
		public static string jzi()
		{
			string text = uc.hag[2000];
			return text ?? uc.hah(2000, 102917, 27);
		}

		public static string jzj()
		{
			string text = uc.hag[2001];
			return text ?? uc.hah(2001, 102944, 29);
		}

		public static string jzk()
		{
			string text = uc.hag[2002];
			return text ?? uc.hah(2002, 102973, 10);
		}

		public static string jzl()
		{
			string text = uc.hag[2003];
			return text ?? uc.hah(2003, 102983, 10);
		}

		public static string jzm()
		{
			string text = uc.hag[2004];
			return text ?? uc.hah(2004, 102993, 24);
		}

		public static string jzn()
		{
			string text = uc.hag[2005];
			return text ?? uc.hah(2005, 103017, 22);
		}

		public static string jzo()
		{
			string text = uc.hag[2006];
			return text ?? uc.hah(2006, 103039, 28);
		}

		public static string jzp()
		{
			string text = uc.hag[2007];
			return text ?? uc.hah(2007, 103067, 13);
		}

		/// <summary>
		/// jzq, slot 2008, takes 2 units, 103080 to 103082.
		/// </summary>
		public static string jzq()
		{
			string text = uc.hag[2008];
			return text ?? uc.hah(2008, 103080, 2);
		}

		public static string jzr()
		{
			string text = uc.hag[2009];
			return text ?? uc.hah(2009, 103082, 24);
		}

		public static string jzs()
		{
			string text = uc.hag[2010];
			return text ?? uc.hah(2010, 103106, 42);
		}

		public static string jzt()
		{
			string text = uc.hag[2011];
			return text ?? uc.hah(2011, 103148, 5);
		}

		public static string jzu()
		{
			string text = uc.hag[2012];
			return text ?? uc.hah(2012, 103153, 14);
		}

		public static string jzv()
		{
			string text = uc.hag[2013];
			return text ?? uc.hah(2013, 103167, 14);
		}

		/// <summary>
		/// jzw, slot 2014, takes 65 units from 103181 to 103246.
		/// </summary>
		public static string jzw()
		{
			string text = uc.hag[2014];
			return text ?? uc.hah(2014, 103181, 65);
		}

		public static string jzx()
		{
			string text = uc.hag[2015];
			return text ?? uc.hah(2015, 103246, 6);
		}

		/// <summary>
		/// jzy, jzz and kaa each take 5 units, from 103252, 103257 and 103262, and kab then takes 2
		/// more to 103269.
		/// </summary>
		public static string jzy()
		{
			string text = uc.hag[2016];
			return text ?? uc.hah(2016, 103252, 5);
		}

		public static string jzz()
		{
			string text = uc.hag[2017];
			return text ?? uc.hah(2017, 103257, 5);
		}

		public static string kaa()
		{
			string text = uc.hag[2018];
			return text ?? uc.hah(2018, 103262, 5);
		}

		public static string kab()
		{
			string text = uc.hag[2019];
			return text ?? uc.hah(2019, 103267, 2);
		}

		public static string kac()
		{
			string text = uc.hag[2020];
			return text ?? uc.hah(2020, 103269, 29);
		}

		public static string kad()
		{
			string text = uc.hag[2021];
			return text ?? uc.hah(2021, 103298, 5);
		}

		public static string kae()
		{
			string text = uc.hag[2022];
			return text ?? uc.hah(2022, 103303, 20);
		}

		public static string kaf()
		{
			string text = uc.hag[2023];
			return text ?? uc.hah(2023, 103323, 11);
		}

		public static string kag()
		{
			string text = uc.hag[2024];
			return text ?? uc.hah(2024, 103334, 11);
		}

		public static string kah()
		{
			string text = uc.hag[2025];
			return text ?? uc.hah(2025, 103345, 19);
		}

		public static string kai()
		{
			string text = uc.hag[2026];
			return text ?? uc.hah(2026, 103364, 5);
		}

		public static string kaj()
		{
			string text = uc.hag[2027];
			return text ?? uc.hah(2027, 103369, 10);
		}

		public static string kak()
		{
			string text = uc.hag[2028];
			return text ?? uc.hah(2028, 103379, 12);
		}

		public static string kal()
		{
			string text = uc.hag[2029];
			return text ?? uc.hah(2029, 103391, 10);
		}

		public static string kam()
		{
			string text = uc.hag[2030];
			return text ?? uc.hah(2030, 103401, 6);
		}

		/// <summary>
		/// kan and kao take 4 and 3 units: 103407 to 103411 to 103414.
		/// </summary>
		public static string kan()
		{
			string text = uc.hag[2031];
			return text ?? uc.hah(2031, 103407, 4);
		}

		public static string kao()
		{
			string text = uc.hag[2032];
			return text ?? uc.hah(2032, 103411, 3);
		}

		public static string kap()
		{
			string text = uc.hag[2033];
			return text ?? uc.hah(2033, 103414, 11);
		}

		public static string kaq()
		{
			string text = uc.hag[2034];
			return text ?? uc.hah(2034, 103425, 5);
		}

		public static string kar()
		{
			string text = uc.hag[2035];
			return text ?? uc.hah(2035, 103430, 4);
		}

		public static string kas()
		{
			string text = uc.hag[2036];
			return text ?? uc.hah(2036, 103434, 8);
		}

		public static string kat()
		{
			string text = uc.hag[2037];
			return text ?? uc.hah(2037, 103442, 5);
		}

		public static string kau()
		{
			string text = uc.hag[2038];
			return text ?? uc.hah(2038, 103447, 4);
		}

		public static string kav()
		{
			string text = uc.hag[2039];
			return text ?? uc.hah(2039, 103451, 3);
		}

		public static string kaw()
		{
			string text = uc.hag[2040];
			return text ?? uc.hah(2040, 103454, 5);
		}

		public static string kax()
		{
			string text = uc.hag[2041];
			return text ?? uc.hah(2041, 103459, 3);
		}

		/// <summary>
		/// kay, slot 2042, spans 103462 to 103476 (14 units).
		/// </summary>
		public static string kay()
		{
			string text = uc.hag[2042];
			return text ?? uc.hah(2042, 103462, 14);
		}

		public static string kaz()
		{
			string text = uc.hag[2043];
			return text ?? uc.hah(2043, 103476, 19);
		}

		public static string kba()
		{
			string text = uc.hag[2044];
			return text ?? uc.hah(2044, 103495, 6);
		}

		public static string kbb()
		{
			string text = uc.hag[2045];
			return text ?? uc.hah(2045, 103501, 11);
		}

		public static string kbc()
		{
			string text = uc.hag[2046];
			return text ?? uc.hah(2046, 103512, 10);
		}

		public static string kbd()
		{
			string text = uc.hag[2047];
			return text ?? uc.hah(2047, 103522, 15);
		}

		public static string kbe()
		{
			string text = uc.hag[2048];
			return text ?? uc.hah(2048, 103537, 6);
		}

		public static string kbf()
		{
			string text = uc.hag[2049];
			return text ?? uc.hah(2049, 103543, 7);
		}

		public static string kbg()
		{
			string text = uc.hag[2050];
			return text ?? uc.hah(2050, 103550, 33);
		}

		public static string kbh()
		{
			string text = uc.hag[2051];
			return text ?? uc.hah(2051, 103583, 6);
		}

		/// <summary>
		/// kbi passes the smallest length in this file, 1, so its piece is the single position
		/// 103589, and kbj starts at 103590.
		/// </summary>
		public static string kbi()
		{
			string text = uc.hag[2052];
			return text ?? uc.hah(2052, 103589, 1);
		}

		public static string kbj()
		{
			string text = uc.hag[2053];
			return text ?? uc.hah(2053, 103590, 4);
		}

		public static string kbk()
		{
			string text = uc.hag[2054];
			return text ?? uc.hah(2054, 103594, 7);
		}

		/// <summary>
		/// kbl, slot 2055, takes 66 units: 103601 + 66 = 103667.
		/// </summary>
		public static string kbl()
		{
			string text = uc.hag[2055];
			return text ?? uc.hah(2055, 103601, 66);
		}

		public static string kbm()
		{
			string text = uc.hag[2056];
			return text ?? uc.hah(2056, 103667, 52);
		}

		/// <summary>
		/// kbn asks for 132 units, from 103719 to 103851.
		/// </summary>
		public static string kbn()
		{
			string text = uc.hag[2057];
			return text ?? uc.hah(2057, 103719, 132);
		}

		public static string kbo()
		{
			string text = uc.hag[2058];
			return text ?? uc.hah(2058, 103851, 11);
		}

		public static string kbp()
		{
			string text = uc.hag[2059];
			return text ?? uc.hah(2059, 103862, 9);
		}

		public static string kbq()
		{
			string text = uc.hag[2060];
			return text ?? uc.hah(2060, 103871, 50);
		}

		public static string kbr()
		{
			string text = uc.hag[2061];
			return text ?? uc.hah(2061, 103921, 12);
		}

		public static string kbs()
		{
			string text = uc.hag[2062];
			return text ?? uc.hah(2062, 103933, 17);
		}

		/// <summary>
		/// kbt, slot 2063, spans 103950 to 104008 (58 units).
		/// </summary>
		public static string kbt()
		{
			string text = uc.hag[2063];
			return text ?? uc.hah(2063, 103950, 58);
		}

		public static string kbu()
		{
			string text = uc.hag[2064];
			return text ?? uc.hah(2064, 104008, 8);
		}

		public static string kbv()
		{
			string text = uc.hag[2065];
			return text ?? uc.hah(2065, 104016, 6);
		}

		public static string kbw()
		{
			string text = uc.hag[2066];
			return text ?? uc.hah(2066, 104022, 23);
		}

		public static string kbx()
		{
			string text = uc.hag[2067];
			return text ?? uc.hah(2067, 104045, 22);
		}

		public static string kby()
		{
			string text = uc.hag[2068];
			return text ?? uc.hah(2068, 104067, 39);
		}

		public static string kbz()
		{
			string text = uc.hag[2069];
			return text ?? uc.hah(2069, 104106, 37);
		}

		public static string kca()
		{
			string text = uc.hag[2070];
			return text ?? uc.hah(2070, 104143, 31);
		}

		public static string kcb()
		{
			string text = uc.hag[2071];
			return text ?? uc.hah(2071, 104174, 6);
		}

		public static string kcc()
		{
			string text = uc.hag[2072];
			return text ?? uc.hah(2072, 104180, 23);
		}

		public static string kcd()
		{
			string text = uc.hag[2073];
			return text ?? uc.hah(2073, 104203, 35);
		}

		public static string kce()
		{
			string text = uc.hag[2074];
			return text ?? uc.hah(2074, 104238, 31);
		}

		public static string kcf()
		{
			string text = uc.hag[2075];
			return text ?? uc.hah(2075, 104269, 41);
		}

		public static string kcg()
		{
			string text = uc.hag[2076];
			return text ?? uc.hah(2076, 104310, 29);
		}

		/// <summary>
		/// kch covers 78 units, from 104339 to 104417.
		/// </summary>
		public static string kch()
		{
			string text = uc.hag[2077];
			return text ?? uc.hah(2077, 104339, 78);
		}

		public static string kci()
		{
			string text = uc.hag[2078];
			return text ?? uc.hah(2078, 104417, 40);
		}

		public static string kcj()
		{
			string text = uc.hag[2079];
			return text ?? uc.hah(2079, 104457, 45);
		}

		public static string kck()
		{
			string text = uc.hag[2080];
			return text ?? uc.hah(2080, 104502, 49);
		}

		public static string kcl()
		{
			string text = uc.hag[2081];
			return text ?? uc.hah(2081, 104551, 38);
		}

		public static string kcm()
		{
			string text = uc.hag[2082];
			return text ?? uc.hah(2082, 104589, 44);
		}

		public static string kcn()
		{
			string text = uc.hag[2083];
			return text ?? uc.hah(2083, 104633, 11);
		}

		public static string kco()
		{
			string text = uc.hag[2084];
			return text ?? uc.hah(2084, 104644, 34);
		}

		public static string kcp()
		{
			string text = uc.hag[2085];
			return text ?? uc.hah(2085, 104678, 13);
		}

		public static string kcq()
		{
			string text = uc.hag[2086];
			return text ?? uc.hah(2086, 104691, 7);
		}

		public static string kcr()
		{
			string text = uc.hag[2087];
			return text ?? uc.hah(2087, 104698, 40);
		}

		public static string kcs()
		{
			string text = uc.hag[2088];
			return text ?? uc.hah(2088, 104738, 6);
		}

		public static string kct()
		{
			string text = uc.hag[2089];
			return text ?? uc.hah(2089, 104744, 8);
		}

		public static string kcu()
		{
			string text = uc.hag[2090];
			return text ?? uc.hah(2090, 104752, 10);
		}

		/// <summary>
		/// kcv, slot 2091, takes 48 units from 104762 to 104810.
		/// </summary>
		public static string kcv()
		{
			string text = uc.hag[2091];
			return text ?? uc.hah(2091, 104762, 48);
		}

		public static string kcw()
		{
			string text = uc.hag[2092];
			return text ?? uc.hah(2092, 104810, 29);
		}

		public static string kcx()
		{
			string text = uc.hag[2093];
			return text ?? uc.hah(2093, 104839, 31);
		}

		public static string kcy()
		{
			string text = uc.hag[2094];
			return text ?? uc.hah(2094, 104870, 11);
		}

		public static string kcz()
		{
			string text = uc.hag[2095];
			return text ?? uc.hah(2095, 104881, 17);
		}

		public static string kda()
		{
			string text = uc.hag[2096];
			return text ?? uc.hah(2096, 104898, 12);
		}

		public static string kdb()
		{
			string text = uc.hag[2097];
			return text ?? uc.hah(2097, 104910, 17);
		}

		public static string kdc()
		{
			string text = uc.hag[2098];
			return text ?? uc.hah(2098, 104927, 17);
		}

		public static string kdd()
		{
			string text = uc.hag[2099];
			return text ?? uc.hah(2099, 104944, 13);
		}

		public static string kde()
		{
			string text = uc.hag[2100];
			return text ?? uc.hah(2100, 104957, 7);
		}

		public static string kdf()
		{
			string text = uc.hag[2101];
			return text ?? uc.hah(2101, 104964, 9);
		}

		public static string kdg()
		{
			string text = uc.hag[2102];
			return text ?? uc.hah(2102, 104973, 20);
		}

		public static string kdh()
		{
			string text = uc.hag[2103];
			return text ?? uc.hah(2103, 104993, 41);
		}

		public static string kdi()
		{
			string text = uc.hag[2104];
			return text ?? uc.hah(2104, 105034, 14);
		}

		public static string kdj()
		{
			string text = uc.hag[2105];
			return text ?? uc.hah(2105, 105048, 11);
		}

		public static string kdk()
		{
			string text = uc.hag[2106];
			return text ?? uc.hah(2106, 105059, 27);
		}

		public static string kdl()
		{
			string text = uc.hag[2107];
			return text ?? uc.hah(2107, 105086, 25);
		}

		public static string kdm()
		{
			string text = uc.hag[2108];
			return text ?? uc.hah(2108, 105111, 31);
		}

		public static string kdn()
		{
			string text = uc.hag[2109];
			return text ?? uc.hah(2109, 105142, 6);
		}

		public static string kdo()
		{
			string text = uc.hag[2110];
			return text ?? uc.hah(2110, 105148, 4);
		}

		public static string kdp()
		{
			string text = uc.hag[2111];
			return text ?? uc.hah(2111, 105152, 15);
		}

		public static string kdq()
		{
			string text = uc.hag[2112];
			return text ?? uc.hah(2112, 105167, 11);
		}

		public static string kdr()
		{
			string text = uc.hag[2113];
			return text ?? uc.hah(2113, 105178, 17);
		}

		public static string kds()
		{
			string text = uc.hag[2114];
			return text ?? uc.hah(2114, 105195, 11);
		}

		public static string kdt()
		{
			string text = uc.hag[2115];
			return text ?? uc.hah(2115, 105206, 21);
		}

		public static string kdu()
		{
			string text = uc.hag[2116];
			return text ?? uc.hah(2116, 105227, 6);
		}

		public static string kdv()
		{
			string text = uc.hag[2117];
			return text ?? uc.hah(2117, 105233, 45);
		}

		/// <summary>
		/// kdw, slot 2118: 105278 + 52 = 105330.
		/// </summary>
		public static string kdw()
		{
			string text = uc.hag[2118];
			return text ?? uc.hah(2118, 105278, 52);
		}

		public static string kdx()
		{
			string text = uc.hag[2119];
			return text ?? uc.hah(2119, 105330, 20);
		}

		public static string kdy()
		{
			string text = uc.hag[2120];
			return text ?? uc.hah(2120, 105350, 27);
		}

		public static string kdz()
		{
			string text = uc.hag[2121];
			return text ?? uc.hah(2121, 105377, 15);
		}

		/// <summary>
		/// kea takes 4 units at 105392, ending at 105396.
		/// </summary>
		public static string kea()
		{
			string text = uc.hag[2122];
			return text ?? uc.hah(2122, 105392, 4);
		}

		public static string keb()
		{
			string text = uc.hag[2123];
			return text ?? uc.hah(2123, 105396, 33);
		}

		/// <summary>
		/// kec, slot 2124, takes 50 units from 105429 to 105479.
		/// </summary>
		public static string kec()
		{
			string text = uc.hag[2124];
			return text ?? uc.hah(2124, 105429, 50);
		}

		public static string ked()
		{
			string text = uc.hag[2125];
			return text ?? uc.hah(2125, 105479, 19);
		}

		public static string kee()
		{
			string text = uc.hag[2126];
			return text ?? uc.hah(2126, 105498, 16);
		}

		public static string kef()
		{
			string text = uc.hag[2127];
			return text ?? uc.hah(2127, 105514, 20);
		}

		public static string keg()
		{
			string text = uc.hag[2128];
			return text ?? uc.hah(2128, 105534, 29);
		}

		public static string keh()
		{
			string text = uc.hag[2129];
			return text ?? uc.hah(2129, 105563, 6);
		}

		public static string kei()
		{
			string text = uc.hag[2130];
			return text ?? uc.hah(2130, 105569, 27);
		}

		public static string kej()
		{
			string text = uc.hag[2131];
			return text ?? uc.hah(2131, 105596, 4);
		}

		public static string kek()
		{
			string text = uc.hag[2132];
			return text ?? uc.hah(2132, 105600, 18);
		}

		public static string kel()
		{
			string text = uc.hag[2133];
			return text ?? uc.hah(2133, 105618, 11);
		}

		public static string kem()
		{
			string text = uc.hag[2134];
			return text ?? uc.hah(2134, 105629, 28);
		}
		/// <summary>
		/// ken follows kem directly: 105629 + 28 = 105657.
		/// </summary>
		public static string ken()
		{
			string text = uc.hag[2135];
			return text ?? uc.hah(2135, 105657, 35);
		}

		public static string keo()
		{
			string text = uc.hag[2136];
			return text ?? uc.hah(2136, 105692, 31);
		}

		public static string kep()
		{
			string text = uc.hag[2137];
			return text ?? uc.hah(2137, 105723, 17);
		}

		public static string keq()
		{
			string text = uc.hag[2138];
			return text ?? uc.hah(2138, 105740, 5);
		}

		public static string ker()
		{
			string text = uc.hag[2139];
			return text ?? uc.hah(2139, 105745, 14);
		}

		/// <summary>
		/// kes, slot 2140, spans 105759 to 105794 (35 units).
		/// </summary>
		public static string kes()
		{
			string text = uc.hag[2140];
			return text ?? uc.hah(2140, 105759, 35);
		}

		/// <summary>
		/// ket asks for 77 units, from 105794 to 105871.
		/// </summary>
		public static string ket()
		{
			string text = uc.hag[2141];
			return text ?? uc.hah(2141, 105794, 77);
		}

		public static string keu()
		{
			string text = uc.hag[2142];
			return text ?? uc.hah(2142, 105871, 11);
		}

		public static string kev()
		{
			string text = uc.hag[2143];
			return text ?? uc.hah(2143, 105882, 16);
		}

		/// <summary>
		/// kew takes 2 units at 105898, ending at 105900.
		/// </summary>
		public static string kew()
		{
			string text = uc.hag[2144];
			return text ?? uc.hah(2144, 105898, 2);
		}

		public static string kex()
		{
			string text = uc.hag[2145];
			return text ?? uc.hah(2145, 105900, 21);
		}

		public static string key()
		{
			string text = uc.hag[2146];
			return text ?? uc.hah(2146, 105921, 9);
		}

		public static string kez()
		{
			string text = uc.hag[2147];
			return text ?? uc.hah(2147, 105930, 9);
		}

		/// <summary>
		/// kfa and kfb each take 2 units, at 105939 and 105941, and kfc starts at 105943.
		/// </summary>
		public static string kfa()
		{
			string text = uc.hag[2148];
			return text ?? uc.hah(2148, 105939, 2);
		}

		public static string kfb()
		{
			string text = uc.hag[2149];
			return text ?? uc.hah(2149, 105941, 2);
		}

		public static string kfc()
		{
			string text = uc.hag[2150];
			return text ?? uc.hah(2150, 105943, 5);
		}

		public static string kfd()
		{
			string text = uc.hag[2151];
			return text ?? uc.hah(2151, 105948, 11);
		}
		/// <summary>
		/// kfe starts at 105959, which is 105948 + 11 from kfd.
		/// </summary>
		public static string kfe()
		{
			string text = uc.hag[2152];
			return text ?? uc.hah(2152, 105959, 23);
		}

		public static string kff()
		{
			string text = uc.hag[2153];
			return text ?? uc.hah(2153, 105982, 16);
		}

		public static string kfg()
		{
			string text = uc.hag[2154];
			return text ?? uc.hah(2154, 105998, 15);
		}

		/// <summary>
		/// kfh is the last accessor here: slot 2155, 113 units from 106013 to 106126. An accessor
		/// added for slot 2156 keeps the chain by starting at 106126.
		/// </summary>
		public static string kfh()
		{
			string text = uc.hag[2155];
			return text ?? uc.hah(2155, 106013, 113);
		}
	}
}
