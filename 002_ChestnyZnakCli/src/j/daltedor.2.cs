/*
 * Returns one string per accessor for slots 698 through 1044 of the indexed member pjb, 347
 * parameterless static methods from qka to qxi. Each accessor reads its own slot first and calls
 * pjc only when that slot holds null, passing the same slot number and two more integers. Those
 * two integers form consecutive ranges: each call's second argument equals the previous call's
 * second plus third argument, starting at 29531 and reaching 39873. The ranges therefore tile one
 * span of 10342 units with no gap or overlap. The accessors share only pjb and need no call order.
 */
using System.Windows;

namespace j
{
    [System.Runtime.InteropServices.StructLayoutAttribute(System.Runtime.InteropServices.LayoutKind.Auto, CharSet = System.Runtime.InteropServices.CharSet.Auto)]
    internal partial class daltedor
    {
        /// <summary>
        /// First accessor in the sequence: slot 698, range start 29531, length 14, so the next
        /// accessor qkb starts exactly at 29531 + 14 = 29545.
        /// </summary>
        public static string qka()
        {
            // The null-coalescing operator evaluates pjc only when pjb[698] is null; any non-null
            // slot value is returned directly and pjc is never called for it.
            return pjb[698] ?? pjc(698, 29531, 14);
        }

        public static string qkb()
        {
            return pjb[699] ?? pjc(699, 29545, 10);
        }

        public static string qkc()
        {
            return pjb[700] ?? pjc(700, 29555, 9);
        }

        public static string qkd()
        {
            // Length 41 covers 29564 through 29604, and qke's range starts at 29605, one past the
            // end. This shows the back-to-back layout that every accessor in the file keeps.
            return pjb[701] ?? pjc(701, 29564, 41);
        }

        public static string qke()
        {
            return pjb[702] ?? pjc(702, 29605, 18);
        }

        public static string qkf()
        {
            return pjb[703] ?? pjc(703, 29623, 8);
        }

        public static string qkg()
        {
            return pjb[704] ?? pjc(704, 29631, 10);
        }

        public static string qkh()
        {
            return pjb[705] ?? pjc(705, 29641, 11);
        }

        public static string qki()
        {
            return pjb[706] ?? pjc(706, 29652, 12);
        }

        public static string qkj()
        {
            return pjb[707] ?? pjc(707, 29664, 19);
        }

        public static string qkk()
        {
            return pjb[708] ?? pjc(708, 29683, 21);
        }

        public static string qkl()
        {
            // In every accessor the first argument to pjc equals the pjb index, here 709 twice.
            // Changing one without the other would make the fallback use a different slot than the
            // one just checked.
            return pjb[709] ?? pjc(709, 29704, 33);
        }

        public static string qkm()
        {
            return pjb[710] ?? pjc(710, 29737, 25);
        }

        public static string qkn()
        {
            return pjb[711] ?? pjc(711, 29762, 10);
        }

        public static string qko()
        {
            return pjb[712] ?? pjc(712, 29772, 10);
        }

        public static string qkp()
        {
            return pjb[713] ?? pjc(713, 29782, 10);
        }

        public static string qkq()
        {
            return pjb[714] ?? pjc(714, 29792, 6);
        }

        public static string qkr()
        {
            return pjb[715] ?? pjc(715, 29798, 16);
        }

        public static string qks()
        {
            return pjb[716] ?? pjc(716, 29814, 14);
        }

        public static string qkt()
        {
            return pjb[717] ?? pjc(717, 29828, 8);
        }

        public static string qku()
        {
            return pjb[718] ?? pjc(718, 29836, 25);
        }

        public static string qkv()
        {
            return pjb[719] ?? pjc(719, 29861, 10);
        }

        public static string qkw()
        {
            return pjb[720] ?? pjc(720, 29871, 16);
        }

        public static string qkx()
        {
            return pjb[721] ?? pjc(721, 29887, 20);
        }

        public static string qky()
        {
            return pjb[722] ?? pjc(722, 29907, 16);
        }

        public static string qkz()
        {
            // Lengths grow from here on: 75 for this slot, then 129, 135 and 55. The range 29923
            // plus 75 ends at 29997, and qla continues at 29998.
            return pjb[723] ?? pjc(723, 29923, 75);
        }

        public static string qla()
        {
            // Slot 724 spans 29998 through 30126. If any length before it changed, every later
            // second argument would have to shift by the same difference to keep the ranges
            // contiguous.
            return pjb[724] ?? pjc(724, 29998, 129);
        }

        public static string qlb()
        {
            return pjb[725] ?? pjc(725, 30127, 135);
        }

        public static string qlc()
        {
            return pjb[726] ?? pjc(726, 30262, 55);
        }

        public static string qld()
        {
            return pjb[727] ?? pjc(727, 30317, 123);
        }

        public static string qle()
        {
            return pjb[728] ?? pjc(728, 30440, 134);
        }

        public static string qlf()
        {
            return pjb[729] ?? pjc(729, 30574, 134);
        }

        public static string qlg()
        {
            return pjb[730] ?? pjc(730, 30708, 92);
        }

        public static string qlh()
        {
            return pjb[731] ?? pjc(731, 30800, 97);
        }

        public static string qli()
        {
            return pjb[732] ?? pjc(732, 30897, 122);
        }

        public static string qlj()
        {
            return pjb[733] ?? pjc(733, 31019, 132);
        }

        public static string qlk()
        {
            // Slot 734 has length 168 and covers 31151 through 31318. qll follows at 31151 + 168 =
            // 31319.
            return pjb[734] ?? pjc(734, 31151, 168);
        }

        public static string qll()
        {
            return pjb[735] ?? pjc(735, 31319, 162);
        }

        public static string qlm()
        {
            return pjb[736] ?? pjc(736, 31481, 120);
        }

        public static string qln()
        {
            return pjb[737] ?? pjc(737, 31601, 113);
        }

        public static string qlo()
        {
            return pjb[738] ?? pjc(738, 31714, 130);
        }

        public static string qlp()
        {
            return pjb[739] ?? pjc(739, 31844, 135);
        }

        public static string qlq()
        {
            // Length 175 is the largest in the stretch from qkz to qlr. The range 31979 through
            // 32153 is followed by qlr at 32154.
            return pjb[740] ?? pjc(740, 31979, 175);
        }

        public static string qlr()
        {
            return pjb[741] ?? pjc(741, 32154, 124);
        }

        public static string qls()
        {
            // Length 3, right after a run of lengths above 100. 32278 + 3 = 32281 is qlt's start,
            // so a short range fits the same pattern as a long one.
            return pjb[742] ?? pjc(742, 32278, 3);
        }

        public static string qlt()
        {
            return pjb[743] ?? pjc(743, 32281, 57);
        }

        public static string qlu()
        {
            return pjb[744] ?? pjc(744, 32338, 71);
        }

        public static string qlv()
        {
            // Slot 745 spans 32409 through 32514 with length 106. qlw picks up at 32515.
            return pjb[745] ?? pjc(745, 32409, 106);
        }

        public static string qlw()
        {
            return pjb[746] ?? pjc(746, 32515, 21);
        }

        public static string qlx()
        {
            return pjb[747] ?? pjc(747, 32536, 48);
        }

        public static string qly()
        {
            // Length 4 at 32584 gives 32588, the start passed by qlz for slot 749.
            return pjb[748] ?? pjc(748, 32584, 4);
        }

        public static string qlz()
        {
            return pjb[749] ?? pjc(749, 32588, 30);
        }

        public static string qma()
        {
            return pjb[750] ?? pjc(750, 32618, 63);
        }

        public static string qmb()
        {
            return pjb[751] ?? pjc(751, 32681, 43);
        }

        public static string qmc()
        {
            return pjb[752] ?? pjc(752, 32724, 85);
        }

        public static string qmd()
        {
            return pjb[753] ?? pjc(753, 32809, 42);
        }

        public static string qme()
        {
            return pjb[754] ?? pjc(754, 32851, 48);
        }

        public static string qmf()
        {
            return pjb[755] ?? pjc(755, 32899, 83);
        }

        public static string qmg()
        {
            return pjb[756] ?? pjc(756, 32982, 83);
        }

        public static string qmh()
        {
            // Length 150 at 33065 ends at 33214. The two accessors after it start at 33215 and
            // 33217, each with length 2.
            return pjb[757] ?? pjc(757, 33065, 150);
        }

        public static string qmi()
        {
            // Length 2 is the smallest in the file and also appears for slots 759 and 789. 33215 +
            // 2 = 33217 is qmj's start.
            return pjb[758] ?? pjc(758, 33215, 2);
        }

        public static string qmj()
        {
            // Slot 759 covers 33217 and 33218. Six accessors of length 4 follow, stepping 33219,
            // 33223, 33227, 33231, 33235, 33239.
            return pjb[759] ?? pjc(759, 33217, 2);
        }

        public static string qmk()
        {
            return pjb[760] ?? pjc(760, 33219, 4);
        }

        public static string qml()
        {
            return pjb[761] ?? pjc(761, 33223, 4);
        }

        public static string qmm()
        {
            return pjb[762] ?? pjc(762, 33227, 4);
        }

        public static string qmn()
        {
            return pjb[763] ?? pjc(763, 33231, 4);
        }

        public static string qmo()
        {
            return pjb[764] ?? pjc(764, 33235, 4);
        }

        public static string qmp()
        {
            return pjb[765] ?? pjc(765, 33239, 4);
        }

        public static string qmq()
        {
            // From here the lengths often form a repeating shape: several 4s, then a medium
            // length, then a long one. Slot 766 is the medium one: 86 units starting at 33243.
            return pjb[766] ?? pjc(766, 33243, 86);
        }

        public static string qmr()
        {
            // Length 331 is the largest in the file. The range 33329 through 33659 is followed by
            // qms at 33329 + 331 = 33660.
            return pjb[767] ?? pjc(767, 33329, 331);
        }

        public static string qms()
        {
            // Five accessors of length 4 follow the 331-long range, starting at 33660, 33664,
            // 33668, 33672 and 33676. Then qmx at 33680 has length 10.
            return pjb[768] ?? pjc(768, 33660, 4);
        }

        public static string qmt()
        {
            return pjb[769] ?? pjc(769, 33664, 4);
        }

        public static string qmu()
        {
            return pjb[770] ?? pjc(770, 33668, 4);
        }

        public static string qmv()
        {
            return pjb[771] ?? pjc(771, 33672, 4);
        }

        public static string qmw()
        {
            return pjb[772] ?? pjc(772, 33676, 4);
        }

        public static string qmx()
        {
            return pjb[773] ?? pjc(773, 33680, 10);
        }

        public static string qmy()
        {
            // Length 309 at 33690 ends at 33998. qmz resumes at 33999, and then three length-4
            // ranges run up to 34011.
            return pjb[774] ?? pjc(774, 33690, 309);
        }

        public static string qmz()
        {
            return pjb[775] ?? pjc(775, 33999, 4);
        }

        public static string qna()
        {
            return pjb[776] ?? pjc(776, 34003, 4);
        }

        public static string qnb()
        {
            return pjb[777] ?? pjc(777, 34007, 4);
        }

        public static string qnc()
        {
            return pjb[778] ?? pjc(778, 34011, 28);
        }

        public static string qnd()
        {
            // Slot 779 has length 299 and covers 34039 through 34337. The next two accessors take
            // 4 units each, from 34338 and from 34342.
            return pjb[779] ?? pjc(779, 34039, 299);
        }

        public static string qne()
        {
            return pjb[780] ?? pjc(780, 34338, 4);
        }

        public static string qnf()
        {
            return pjb[781] ?? pjc(781, 34342, 4);
        }

        public static string qng()
        {
            return pjb[782] ?? pjc(782, 34346, 39);
        }

        public static string qnh()
        {
            // Length 211 starting at 34385 ends at 34595. qni begins the next group of 4s at
            // 34596.
            return pjb[783] ?? pjc(783, 34385, 211);
        }

        public static string qni()
        {
            return pjb[784] ?? pjc(784, 34596, 4);
        }

        public static string qnj()
        {
            return pjb[785] ?? pjc(785, 34600, 4);
        }

        public static string qnk()
        {
            return pjb[786] ?? pjc(786, 34604, 4);
        }

        public static string qnl()
        {
            return pjb[787] ?? pjc(787, 34608, 53);
        }

        public static string qnm()
        {
            return pjb[788] ?? pjc(788, 34661, 167);
        }

        public static string qnn()
        {
            // Second length-2 range in the file: 34828 and 34829. qno starts at 34830 and runs 4
            // units to 34833.
            return pjb[789] ?? pjc(789, 34828, 2);
        }

        public static string qno()
        {
            return pjb[790] ?? pjc(790, 34830, 4);
        }

        public static string qnp()
        {
            return pjb[791] ?? pjc(791, 34834, 35);
        }

        public static string qnq()
        {
            // Slot 792 spans 34869 through 35085, length 217. The next range starts at 35086.
            return pjb[792] ?? pjc(792, 34869, 217);
        }

        public static string qnr()
        {
            return pjb[793] ?? pjc(793, 35086, 4);
        }

        public static string qns()
        {
            return pjb[794] ?? pjc(794, 35090, 4);
        }

        public static string qnt()
        {
            return pjb[795] ?? pjc(795, 35094, 49);
        }

        public static string qnu()
        {
            return pjb[796] ?? pjc(796, 35143, 213);
        }

        public static string qnv()
        {
            return pjb[797] ?? pjc(797, 35356, 4);
        }

        public static string qnw()
        {
            return pjb[798] ?? pjc(798, 35360, 4);
        }

        public static string qnx()
        {
            return pjb[799] ?? pjc(799, 35364, 4);
        }

        public static string qny()
        {
            return pjb[800] ?? pjc(800, 35368, 4);
        }

        public static string qnz()
        {
            return pjb[801] ?? pjc(801, 35372, 59);
        }

        public static string qoa()
        {
            // Length 147 at 35431 reaches 35577. Three 4-unit ranges follow from 35578 to 35589
            // before qoe's 69.
            return pjb[802] ?? pjc(802, 35431, 147);
        }

        public static string qob()
        {
            return pjb[803] ?? pjc(803, 35578, 4);
        }

        public static string qoc()
        {
            return pjb[804] ?? pjc(804, 35582, 4);
        }

        public static string qod()
        {
            return pjb[805] ?? pjc(805, 35586, 4);
        }

        public static string qoe()
        {
            return pjb[806] ?? pjc(806, 35590, 69);
        }

        public static string qof()
        {
            return pjb[807] ?? pjc(807, 35659, 205);
        }

        public static string qog()
        {
            return pjb[808] ?? pjc(808, 35864, 4);
        }

        public static string qoh()
        {
            return pjb[809] ?? pjc(809, 35868, 4);
        }

        public static string qoi()
        {
            return pjb[810] ?? pjc(810, 35872, 39);
        }

        public static string qoj()
        {
            return pjb[811] ?? pjc(811, 35911, 173);
        }

        public static string qok()
        {
            return pjb[812] ?? pjc(812, 36084, 4);
        }

        public static string qol()
        {
            return pjb[813] ?? pjc(813, 36088, 4);
        }

        public static string qom()
        {
            return pjb[814] ?? pjc(814, 36092, 43);
        }

        public static string qon()
        {
            // Length 233 at 36135 ends at 36367, one of the longest ranges after 331, 309 and 299.
            // qoo continues at 36368.
            return pjb[815] ?? pjc(815, 36135, 233);
        }

        public static string qoo()
        {
            return pjb[816] ?? pjc(816, 36368, 4);
        }

        public static string qop()
        {
            return pjb[817] ?? pjc(817, 36372, 4);
        }

        public static string qoq()
        {
            return pjb[818] ?? pjc(818, 36376, 40);
        }

        public static string qor()
        {
            return pjb[819] ?? pjc(819, 36416, 96);
        }

        public static string qos()
        {
            return pjb[820] ?? pjc(820, 36512, 4);
        }

        public static string qot()
        {
            return pjb[821] ?? pjc(821, 36516, 4);
        }

        public static string qou()
        {
            return pjb[822] ?? pjc(822, 36520, 78);
        }

        public static string qov()
        {
            return pjb[823] ?? pjc(823, 36598, 135);
        }

        public static string qow()
        {
            return pjb[824] ?? pjc(824, 36733, 4);
        }

        public static string qox()
        {
            return pjb[825] ?? pjc(825, 36737, 4);
        }

        public static string qoy()
        {
            return pjb[826] ?? pjc(826, 36741, 73);
        }

        public static string qoz()
        {
            return pjb[827] ?? pjc(827, 36814, 128);
        }

        public static string qpa()
        {
            // A single length-4 range here, from 36942 to 36945, and not a pair as in the
            // surrounding groups. qpb then starts at 36946.
            return pjb[828] ?? pjc(828, 36942, 4);
        }

        public static string qpb()
        {
            // Slot 829 has length 27: 36946 + 27 = 36973, which is the start qpc passes for slot
            // 830.
            return pjb[829] ?? pjc(829, 36946, 27);
        }

        public static string qpc()
        {
            return pjb[830] ?? pjc(830, 36973, 145);
        }

        public static string qpd()
        {
            return pjb[831] ?? pjc(831, 37118, 4);
        }

        public static string qpe()
        {
            return pjb[832] ?? pjc(832, 37122, 4);
        }

        public static string qpf()
        {
            return pjb[833] ?? pjc(833, 37126, 65);
        }

        public static string qpg()
        {
            return pjb[834] ?? pjc(834, 37191, 132);
        }

        public static string qph()
        {
            return pjb[835] ?? pjc(835, 37323, 4);
        }

        public static string qpi()
        {
            return pjb[836] ?? pjc(836, 37327, 4);
        }

        public static string qpj()
        {
            return pjb[837] ?? pjc(837, 37331, 33);
        }

        public static string qpk()
        {
            // Length 100 at 37364 ends at 37463. After it the repeating shape of 4s and long
            // ranges stops, and lengths stay small and uneven.
            return pjb[838] ?? pjc(838, 37364, 100);
        }

        public static string qpl()
        {
            // Length 5 from 37464. 37464 + 5 = 37469 starts qpm, whose length 6 then leads to
            // 37475.
            return pjb[839] ?? pjc(839, 37464, 5);
        }

        public static string qpm()
        {
            return pjb[840] ?? pjc(840, 37469, 6);
        }

        public static string qpn()
        {
            return pjb[841] ?? pjc(841, 37475, 21);
        }

        public static string qpo()
        {
            return pjb[842] ?? pjc(842, 37496, 40);
        }

        public static string qpp()
        {
            return pjb[843] ?? pjc(843, 37536, 12);
        }

        public static string qpq()
        {
            return pjb[844] ?? pjc(844, 37548, 18);
        }

        public static string qpr()
        {
            return pjb[845] ?? pjc(845, 37566, 6);
        }

        public static string qps()
        {
            return pjb[846] ?? pjc(846, 37572, 14);
        }

        public static string qpt()
        {
            return pjb[847] ?? pjc(847, 37586, 10);
        }

        public static string qpu()
        {
            return pjb[848] ?? pjc(848, 37596, 6);
        }

        public static string qpv()
        {
            return pjb[849] ?? pjc(849, 37602, 23);
        }

        public static string qpw()
        {
            // A lone length-4 range at 37625, between lengths 23 and 5. 37625 + 4 = 37629 is qpx's
            // start.
            return pjb[850] ?? pjc(850, 37625, 4);
        }

        public static string qpx()
        {
            return pjb[851] ?? pjc(851, 37629, 5);
        }

        public static string qpy()
        {
            return pjb[852] ?? pjc(852, 37634, 18);
        }

        public static string qpz()
        {
            return pjb[853] ?? pjc(853, 37652, 5);
        }

        public static string qqa()
        {
            return pjb[854] ?? pjc(854, 37657, 4);
        }

        public static string qqb()
        {
            return pjb[855] ?? pjc(855, 37661, 24);
        }

        public static string qqc()
        {
            return pjb[856] ?? pjc(856, 37685, 19);
        }

        public static string qqd()
        {
            return pjb[857] ?? pjc(857, 37704, 9);
        }

        public static string qqe()
        {
            return pjb[858] ?? pjc(858, 37713, 6);
        }

        public static string qqf()
        {
            return pjb[859] ?? pjc(859, 37719, 6);
        }

        public static string qqg()
        {
            // Slot 860 spans 37725 through 37792 with length 68, the longest range in this later
            // stretch of small lengths.
            return pjb[860] ?? pjc(860, 37725, 68);
        }

        public static string qqh()
        {
            return pjb[861] ?? pjc(861, 37793, 43);
        }

        public static string qqi()
        {
            return pjb[862] ?? pjc(862, 37836, 48);
        }

        public static string qqj()
        {
            return pjb[863] ?? pjc(863, 37884, 17);
        }

        public static string qqk()
        {
            return pjb[864] ?? pjc(864, 37901, 6);
        }

        public static string qql()
        {
            return pjb[865] ?? pjc(865, 37907, 53);
        }

        public static string qqm()
        {
            return pjb[866] ?? pjc(866, 37960, 33);
        }

        public static string qqn()
        {
            return pjb[867] ?? pjc(867, 37993, 5);
        }

        public static string qqo()
        {
            // Ten accessors of length 7 start here, for slots 868 through 877. Their starts step
            // by 7 from 37998 to 38061, and the run ends at 38068.
            return pjb[868] ?? pjc(868, 37998, 7);
        }

        public static string qqp()
        {
            return pjb[869] ?? pjc(869, 38005, 7);
        }

        public static string qqq()
        {
            return pjb[870] ?? pjc(870, 38012, 7);
        }

        public static string qqr()
        {
            return pjb[871] ?? pjc(871, 38019, 7);
        }

        public static string qqs()
        {
            return pjb[872] ?? pjc(872, 38026, 7);
        }

        public static string qqt()
        {
            return pjb[873] ?? pjc(873, 38033, 7);
        }

        public static string qqu()
        {
            return pjb[874] ?? pjc(874, 38040, 7);
        }

        public static string qqv()
        {
            return pjb[875] ?? pjc(875, 38047, 7);
        }

        public static string qqw()
        {
            return pjb[876] ?? pjc(876, 38054, 7);
        }

        public static string qqx()
        {
            // Last of the ten length-7 ranges: 38061 + 7 = 38068, which qqy uses as its start with
            // length 14.
            return pjb[877] ?? pjc(877, 38061, 7);
        }

        public static string qqy()
        {
            // Length 14 from 38068 reaches 38082, where qqz starts with length 16.
            return pjb[878] ?? pjc(878, 38068, 14);
        }

        public static string qqz()
        {
            return pjb[879] ?? pjc(879, 38082, 16);
        }

        public static string qra()
        {
            return pjb[880] ?? pjc(880, 38098, 57);
        }

        public static string qrb()
        {
            return pjb[881] ?? pjc(881, 38155, 14);
        }

        public static string qrc()
        {
            return pjb[882] ?? pjc(882, 38169, 7);
        }

        public static string qrd()
        {
            return pjb[883] ?? pjc(883, 38176, 7);
        }

        public static string qre()
        {
            return pjb[884] ?? pjc(884, 38183, 7);
        }

        public static string qrf()
        {
            // Length 8 breaks a run of 7s: 38190 + 8 = 38198, and the next accessor resumes with
            // length 7.
            return pjb[885] ?? pjc(885, 38190, 8);
        }

        public static string qrg()
        {
            return pjb[886] ?? pjc(886, 38198, 7);
        }

        public static string qrh()
        {
            return pjb[887] ?? pjc(887, 38205, 7);
        }

        public static string qri()
        {
            return pjb[888] ?? pjc(888, 38212, 7);
        }

        public static string qrj()
        {
            // Length 12 at 38219 ends at 38230. Nine length-7 ranges follow from 38231.
            return pjb[889] ?? pjc(889, 38219, 12);
        }

        public static string qrk()
        {
            return pjb[890] ?? pjc(890, 38231, 7);
        }

        public static string qrl()
        {
            return pjb[891] ?? pjc(891, 38238, 7);
        }

        public static string qrm()
        {
            return pjb[892] ?? pjc(892, 38245, 7);
        }

        public static string qrn()
        {
            return pjb[893] ?? pjc(893, 38252, 7);
        }

        public static string qro()
        {
            return pjb[894] ?? pjc(894, 38259, 7);
        }

        public static string qrp()
        {
            return pjb[895] ?? pjc(895, 38266, 7);
        }

        public static string qrq()
        {
            return pjb[896] ?? pjc(896, 38273, 7);
        }

        public static string qrr()
        {
            return pjb[897] ?? pjc(897, 38280, 7);
        }

        public static string qrs()
        {
            return pjb[898] ?? pjc(898, 38287, 7);
        }

        public static string qrt()
        {
            // Length 6 here and again at slot 903, each among 7s. 38294 + 6 = 38300 is qru's
            // start.
            return pjb[899] ?? pjc(899, 38294, 6);
        }

        public static string qru()
        {
            return pjb[900] ?? pjc(900, 38300, 7);
        }

        public static string qrv()
        {
            return pjb[901] ?? pjc(901, 38307, 7);
        }

        public static string qrw()
        {
            return pjb[902] ?? pjc(902, 38314, 7);
        }

        public static string qrx()
        {
            // Slot 903 covers 38321 through 38326 with length 6. qry starts at 38327.
            return pjb[903] ?? pjc(903, 38321, 6);
        }

        public static string qry()
        {
            return pjb[904] ?? pjc(904, 38327, 7);
        }

        public static string qrz()
        {
            return pjb[905] ?? pjc(905, 38334, 7);
        }

        public static string qsa()
        {
            return pjb[906] ?? pjc(906, 38341, 7);
        }

        public static string qsb()
        {
            // Slot 907 has length 8: 38348 + 8 = 38356. The 7s then resume with qsc.
            return pjb[907] ?? pjc(907, 38348, 8);
        }

        public static string qsc()
        {
            return pjb[908] ?? pjc(908, 38356, 7);
        }

        public static string qsd()
        {
            return pjb[909] ?? pjc(909, 38363, 7);
        }

        public static string qse()
        {
            return pjb[910] ?? pjc(910, 38370, 7);
        }

        public static string qsf()
        {
            return pjb[911] ?? pjc(911, 38377, 14);
        }

        public static string qsg()
        {
            return pjb[912] ?? pjc(912, 38391, 7);
        }

        public static string qsh()
        {
            return pjb[913] ?? pjc(913, 38398, 7);
        }

        public static string qsi()
        {
            return pjb[914] ?? pjc(914, 38405, 7);
        }

        public static string qsj()
        {
            return pjb[915] ?? pjc(915, 38412, 10);
        }

        public static string qsk()
        {
            return pjb[916] ?? pjc(916, 38422, 7);
        }

        public static string qsl()
        {
            return pjb[917] ?? pjc(917, 38429, 7);
        }

        public static string qsm()
        {
            return pjb[918] ?? pjc(918, 38436, 7);
        }

        public static string qsn()
        {
            // Length 23 at 38443 ends at 38465. From here the layout settles into seven length-7
            // ranges followed by one longer range.
            return pjb[919] ?? pjc(919, 38443, 23);
        }

        public static string qso()
        {
            return pjb[920] ?? pjc(920, 38466, 7);
        }

        public static string qsp()
        {
            return pjb[921] ?? pjc(921, 38473, 7);
        }

        public static string qsq()
        {
            return pjb[922] ?? pjc(922, 38480, 7);
        }

        public static string qsr()
        {
            return pjb[923] ?? pjc(923, 38487, 7);
        }

        public static string qss()
        {
            return pjb[924] ?? pjc(924, 38494, 7);
        }

        public static string qst()
        {
            return pjb[925] ?? pjc(925, 38501, 7);
        }

        public static string qsu()
        {
            return pjb[926] ?? pjc(926, 38508, 7);
        }

        public static string qsv()
        {
            // Length 22 at 38515, after seven length-7 ranges starting at 38466. The next group of
            // seven starts at 38537.
            return pjb[927] ?? pjc(927, 38515, 22);
        }

        public static string qsw()
        {
            return pjb[928] ?? pjc(928, 38537, 7);
        }

        public static string qsx()
        {
            return pjb[929] ?? pjc(929, 38544, 7);
        }

        public static string qsy()
        {
            return pjb[930] ?? pjc(930, 38551, 7);
        }

        public static string qsz()
        {
            return pjb[931] ?? pjc(931, 38558, 7);
        }

        public static string qta()
        {
            return pjb[932] ?? pjc(932, 38565, 7);
        }

        public static string qtb()
        {
            return pjb[933] ?? pjc(933, 38572, 7);
        }

        public static string qtc()
        {
            return pjb[934] ?? pjc(934, 38579, 7);
        }

        public static string qtd()
        {
            // Length 25 at 38586 ends at 38610. This is the separator between two groups of
            // length-7 ranges.
            return pjb[935] ?? pjc(935, 38586, 25);
        }

        public static string qte()
        {
            return pjb[936] ?? pjc(936, 38611, 7);
        }

        public static string qtf()
        {
            return pjb[937] ?? pjc(937, 38618, 7);
        }

        public static string qtg()
        {
            return pjb[938] ?? pjc(938, 38625, 7);
        }

        public static string qth()
        {
            return pjb[939] ?? pjc(939, 38632, 7);
        }

        public static string qti()
        {
            return pjb[940] ?? pjc(940, 38639, 7);
        }

        public static string qtj()
        {
            return pjb[941] ?? pjc(941, 38646, 7);
        }

        public static string qtk()
        {
            return pjb[942] ?? pjc(942, 38653, 14);
        }

        public static string qtl()
        {
            return pjb[943] ?? pjc(943, 38667, 7);
        }

        public static string qtm()
        {
            return pjb[944] ?? pjc(944, 38674, 7);
        }

        public static string qtn()
        {
            return pjb[945] ?? pjc(945, 38681, 7);
        }

        public static string qto()
        {
            return pjb[946] ?? pjc(946, 38688, 7);
        }

        public static string qtp()
        {
            return pjb[947] ?? pjc(947, 38695, 7);
        }

        public static string qtq()
        {
            return pjb[948] ?? pjc(948, 38702, 7);
        }

        public static string qtr()
        {
            return pjb[949] ?? pjc(949, 38709, 7);
        }

        public static string qts()
        {
            return pjb[950] ?? pjc(950, 38716, 8);
        }

        public static string qtt()
        {
            return pjb[951] ?? pjc(951, 38724, 7);
        }

        public static string qtu()
        {
            return pjb[952] ?? pjc(952, 38731, 7);
        }

        public static string qtv()
        {
            return pjb[953] ?? pjc(953, 38738, 7);
        }

        public static string qtw()
        {
            return pjb[954] ?? pjc(954, 38745, 7);
        }

        public static string qtx()
        {
            return pjb[955] ?? pjc(955, 38752, 7);
        }

        public static string qty()
        {
            return pjb[956] ?? pjc(956, 38759, 7);
        }

        public static string qtz()
        {
            return pjb[957] ?? pjc(957, 38766, 7);
        }

        public static string qua()
        {
            // Length 21 at 38773 reaches 38793. Seven length-7 accessors follow, for slots 959
            // through 965.
            return pjb[958] ?? pjc(958, 38773, 21);
        }

        public static string qub()
        {
            return pjb[959] ?? pjc(959, 38794, 7);
        }

        public static string quc()
        {
            return pjb[960] ?? pjc(960, 38801, 7);
        }

        public static string qud()
        {
            return pjb[961] ?? pjc(961, 38808, 7);
        }

        public static string que()
        {
            return pjb[962] ?? pjc(962, 38815, 7);
        }

        public static string quf()
        {
            return pjb[963] ?? pjc(963, 38822, 7);
        }

        public static string qug()
        {
            return pjb[964] ?? pjc(964, 38829, 7);
        }

        public static string quh()
        {
            return pjb[965] ?? pjc(965, 38836, 7);
        }

        public static string qui()
        {
            return pjb[966] ?? pjc(966, 38843, 14);
        }

        public static string quj()
        {
            return pjb[967] ?? pjc(967, 38857, 7);
        }

        public static string quk()
        {
            return pjb[968] ?? pjc(968, 38864, 7);
        }

        public static string qul()
        {
            return pjb[969] ?? pjc(969, 38871, 7);
        }

        public static string qum()
        {
            return pjb[970] ?? pjc(970, 38878, 7);
        }

        public static string qun()
        {
            return pjb[971] ?? pjc(971, 38885, 7);
        }

        public static string quo()
        {
            return pjb[972] ?? pjc(972, 38892, 7);
        }

        public static string qup()
        {
            return pjb[973] ?? pjc(973, 38899, 7);
        }

        public static string quq()
        {
            // Slot 974 has length 25 and covers 38906 through 38930, the same length as slot 935's
            // separator.
            return pjb[974] ?? pjc(974, 38906, 25);
        }

        public static string qur()
        {
            return pjb[975] ?? pjc(975, 38931, 7);
        }

        public static string qus()
        {
            return pjb[976] ?? pjc(976, 38938, 7);
        }

        public static string qut()
        {
            return pjb[977] ?? pjc(977, 38945, 7);
        }

        public static string quu()
        {
            return pjb[978] ?? pjc(978, 38952, 7);
        }

        public static string quv()
        {
            return pjb[979] ?? pjc(979, 38959, 7);
        }

        public static string quw()
        {
            return pjb[980] ?? pjc(980, 38966, 7);
        }

        public static string qux()
        {
            return pjb[981] ?? pjc(981, 38973, 7);
        }

        public static string quy()
        {
            return pjb[982] ?? pjc(982, 38980, 20);
        }

        public static string quz()
        {
            return pjb[983] ?? pjc(983, 39000, 7);
        }

        public static string qva()
        {
            return pjb[984] ?? pjc(984, 39007, 7);
        }

        public static string qvb()
        {
            return pjb[985] ?? pjc(985, 39014, 7);
        }

        public static string qvc()
        {
            return pjb[986] ?? pjc(986, 39021, 7);
        }

        public static string qvd()
        {
            return pjb[987] ?? pjc(987, 39028, 7);
        }

        public static string qve()
        {
            return pjb[988] ?? pjc(988, 39035, 7);
        }

        public static string qvf()
        {
            return pjb[989] ?? pjc(989, 39042, 7);
        }

        public static string qvg()
        {
            // Length 19 at 39049 ends at 39067. After the seven 7s that follow, the long run of
            // length-7 ranges is over.
            return pjb[990] ?? pjc(990, 39049, 19);
        }

        public static string qvh()
        {
            return pjb[991] ?? pjc(991, 39068, 7);
        }

        public static string qvi()
        {
            return pjb[992] ?? pjc(992, 39075, 7);
        }

        public static string qvj()
        {
            return pjb[993] ?? pjc(993, 39082, 7);
        }

        public static string qvk()
        {
            return pjb[994] ?? pjc(994, 39089, 7);
        }

        public static string qvl()
        {
            return pjb[995] ?? pjc(995, 39096, 7);
        }

        public static string qvm()
        {
            return pjb[996] ?? pjc(996, 39103, 7);
        }

        public static string qvn()
        {
            return pjb[997] ?? pjc(997, 39110, 7);
        }

        public static string qvo()
        {
            // Slot 998 has length 10 and starts at 39117. After it the lengths vary between 3 and
            // 43 without any fixed grouping.
            return pjb[998] ?? pjc(998, 39117, 10);
        }

        public static string qvp()
        {
            return pjb[999] ?? pjc(999, 39127, 12);
        }

        public static string qvq()
        {
            // Slot 1000: 39139 + 14 = 39153, which is qvr's start.
            return pjb[1000] ?? pjc(1000, 39139, 14);
        }

        public static string qvr()
        {
            return pjb[1001] ?? pjc(1001, 39153, 12);
        }

        public static string qvs()
        {
            return pjb[1002] ?? pjc(1002, 39165, 10);
        }

        public static string qvt()
        {
            return pjb[1003] ?? pjc(1003, 39175, 18);
        }

        public static string qvu()
        {
            return pjb[1004] ?? pjc(1004, 39193, 18);
        }

        public static string qvv()
        {
            return pjb[1005] ?? pjc(1005, 39211, 10);
        }

        public static string qvw()
        {
            return pjb[1006] ?? pjc(1006, 39221, 14);
        }

        public static string qvx()
        {
            return pjb[1007] ?? pjc(1007, 39235, 16);
        }

        public static string qvy()
        {
            return pjb[1008] ?? pjc(1008, 39251, 17);
        }

        public static string qvz()
        {
            return pjb[1009] ?? pjc(1009, 39268, 13);
        }

        public static string qwa()
        {
            return pjb[1010] ?? pjc(1010, 39281, 10);
        }

        public static string qwb()
        {
            return pjb[1011] ?? pjc(1011, 39291, 9);
        }

        public static string qwc()
        {
            return pjb[1012] ?? pjc(1012, 39300, 18);
        }

        public static string qwd()
        {
            return pjb[1013] ?? pjc(1013, 39318, 18);
        }

        public static string qwe()
        {
            return pjb[1014] ?? pjc(1014, 39336, 8);
        }

        public static string qwf()
        {
            // Two ranges of length 32 in a row: 39344 to 39375, then 39376 to 39407 for slot 1016.
            return pjb[1015] ?? pjc(1015, 39344, 32);
        }

        public static string qwg()
        {
            return pjb[1016] ?? pjc(1016, 39376, 32);
        }

        public static string qwh()
        {
            return pjb[1017] ?? pjc(1017, 39408, 10);
        }

        public static string qwi()
        {
            return pjb[1018] ?? pjc(1018, 39418, 24);
        }

        public static string qwj()
        {
            return pjb[1019] ?? pjc(1019, 39442, 13);
        }

        public static string qwk()
        {
            return pjb[1020] ?? pjc(1020, 39455, 24);
        }

        public static string qwl()
        {
            return pjb[1021] ?? pjc(1021, 39479, 10);
        }

        public static string qwm()
        {
            return pjb[1022] ?? pjc(1022, 39489, 26);
        }

        public static string qwn()
        {
            return pjb[1023] ?? pjc(1023, 39515, 26);
        }

        public static string qwo()
        {
            return pjb[1024] ?? pjc(1024, 39541, 10);
        }

        public static string qwp()
        {
            return pjb[1025] ?? pjc(1025, 39551, 5);
        }

        public static string qwq()
        {
            // Length 3 from 39556, one of only two length-3 ranges in the file. qwr starts at
            // 39559.
            return pjb[1026] ?? pjc(1026, 39556, 3);
        }

        public static string qwr()
        {
            return pjb[1027] ?? pjc(1027, 39559, 12);
        }

        public static string qws()
        {
            return pjb[1028] ?? pjc(1028, 39571, 12);
        }

        public static string qwt()
        {
            return pjb[1029] ?? pjc(1029, 39583, 14);
        }

        public static string qwu()
        {
            return pjb[1030] ?? pjc(1030, 39597, 14);
        }

        public static string qwv()
        {
            return pjb[1031] ?? pjc(1031, 39611, 12);
        }

        public static string qww()
        {
            return pjb[1032] ?? pjc(1032, 39623, 22);
        }

        public static string qwx()
        {
            return pjb[1033] ?? pjc(1033, 39645, 21);
        }

        public static string qwy()
        {
            return pjb[1034] ?? pjc(1034, 39666, 20);
        }

        public static string qwz()
        {
            // Length 43 at 39686 reaches 39728. qxa then runs 39 units from 39729.
            return pjb[1035] ?? pjc(1035, 39686, 43);
        }

        public static string qxa()
        {
            return pjb[1036] ?? pjc(1036, 39729, 39);
        }

        public static string qxb()
        {
            return pjb[1037] ?? pjc(1037, 39768, 11);
        }

        public static string qxc()
        {
            return pjb[1038] ?? pjc(1038, 39779, 16);
        }

        public static string qxd()
        {
            return pjb[1039] ?? pjc(1039, 39795, 9);
        }

        public static string qxe()
        {
            return pjb[1040] ?? pjc(1040, 39804, 12);
        }

        public static string qxf()
        {
            return pjb[1041] ?? pjc(1041, 39816, 11);
        }

        public static string qxg()
        {
            return pjb[1042] ?? pjc(1042, 39827, 26);
        }

        public static string qxh()
        {
            // Slot 1043 spans 39853 through 39864, length 12. The last accessor, qxi, starts at
            // 39865.
            return pjb[1043] ?? pjc(1043, 39853, 12);
        }

        public static string qxi()
        {
            // Last slot, 1044. 39865 + 8 = 39873 is the end of the whole span, so the ranges in
            // this file cover 29531 through 39872.
            return pjb[1044] ?? pjc(1044, 39865, 8);
        }
    }
}
