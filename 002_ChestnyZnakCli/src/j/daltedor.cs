/*
 * Gives 349 static string accessors, for slots 349 through 697 of the pjb table. Each returns its
 * slot's string when that is not null, and otherwise returns whatever pjc produces for the same
 * slot. Besides the slot, pjc receives a start and a length, and the starts run back to back: each
 * one equals the previous start plus the previous length. Together the accessors cover one
 * unbroken span from 17080 up to 29531 (29519 + 12). The accessors share only pjb and pjc, read
 * nothing else and depend on no call order among themselves.
 */
namespace j
{
    internal partial class daltedor
    {
        /// <summary>
        /// Reads pjb[349] first, and the ?? operator returns it unchanged when it is not null,
        /// without calling pjc. Only a null slot leads to pjc(349, 17080, 61), whose result goes
        /// straight back to the caller; this method writes nothing into pjb itself.
        /// </summary>
        public static string pwp() { return pjb[349] ?? pjc(349, 17080, 61); }
        /// <summary>
        /// The start 17141 is 17080 + 61, the start and length of the line above added together.
        /// Every line down to the end keeps this chain, so lengthening one range by n means adding
        /// n to the start of each later line.
        /// </summary>
        public static string pwq() { return pjb[350] ?? pjc(350, 17141, 6); }
        public static string pwr() { return pjb[351] ?? pjc(351, 17147, 61); }
        /// <summary>
        /// Slot numbers rise by exactly one per accessor, in the same order as the method names.
        /// The slot of any accessor here therefore equals 349 plus its position counted from pwp:
        /// pws is position 3, giving 352.
        /// </summary>
        public static string pws() { return pjb[352] ?? pjc(352, 17208, 6); }
        public static string pwt() { return pjb[353] ?? pjc(353, 17214, 61); }
        /// <summary>
        /// Worked check: pwt above ends at 17214 + 61 = 17275, which is exactly the start given
        /// here. This 22-long range then ends at 17297, where pwv begins.
        /// </summary>
        public static string pwu() { return pjb[354] ?? pjc(354, 17275, 22); }
        public static string pwv() { return pjb[355] ?? pjc(355, 17297, 45); }
        public static string pww() { return pjb[356] ?? pjc(356, 17342, 22); }
        /// <summary>
        /// The slot number is written twice on each line, once to read pjb and once as pjc's first
        /// argument. Both must match, or the method would test one slot and pass pjc another slot's
        /// index.
        /// </summary>
        public static string pwx() { return pjb[357] ?? pjc(357, 17364, 48); }
        public static string pwy() { return pjb[358] ?? pjc(358, 17412, 30); }
        public static string pwz() { return pjb[359] ?? pjc(359, 17442, 83); }
        public static string pxa() { return pjb[360] ?? pjc(360, 17525, 24); }
        public static string pxb() { return pjb[361] ?? pjc(361, 17549, 57); }
        public static string pxc() { return pjb[362] ?? pjc(362, 17606, 28); }
        /// <summary>
        /// Length 103 is one of the longer ranges so far, and 17634 + 103 = 17737 is the start of
        /// pxe, so the chain still holds across large jumps.
        /// </summary>
        public static string pxd() { return pjb[363] ?? pjc(363, 17634, 103); }
        public static string pxe() { return pjb[364] ?? pjc(364, 17737, 11); }
        public static string pxf() { return pjb[365] ?? pjc(365, 17748, 22); }
        public static string pxg() { return pjb[366] ?? pjc(366, 17770, 10); }
        public static string pxh() { return pjb[367] ?? pjc(367, 17780, 18); }
        public static string pxi() { return pjb[368] ?? pjc(368, 17798, 9); }
        /// <summary>
        /// Lengths vary freely from line to line and are not tied to the slot. Here 8 follows pxi's
        /// 9, with 17798 + 9 = 17807, and 17807 + 8 = 17815 feeds pxk.
        /// </summary>
        public static string pxj() { return pjb[369] ?? pjc(369, 17807, 8); }
        public static string pxk() { return pjb[370] ?? pjc(370, 17815, 16); }
        public static string pxl() { return pjb[371] ?? pjc(371, 17831, 31); }
        public static string pxm() { return pjb[372] ?? pjc(372, 17862, 9); }
        /// <summary>
        /// The 9-long range of pxm gives 17862 + 9 = 17871 for this slot, and 17871 + 35 = 17906 is
        /// where pxo starts.
        /// </summary>
        public static string pxn() { return pjb[373] ?? pjc(373, 17871, 35); }
        public static string pxo() { return pjb[374] ?? pjc(374, 17906, 14); }
        public static string pxp() { return pjb[375] ?? pjc(375, 17920, 38); }
        public static string pxq() { return pjb[376] ?? pjc(376, 17958, 16); }
        public static string pxr() { return pjb[377] ?? pjc(377, 17974, 35); }
        /// <summary>
        /// If pjb is an array with 378 or fewer elements, indexing it here throws
        /// IndexOutOfRangeException, and a null pjb throws NullReferenceException. The ?? fallback
        /// only handles a null element, never a failed index.
        /// </summary>
        public static string pxs() { return pjb[378] ?? pjc(378, 18009, 9); }
        public static string pxt() { return pjb[379] ?? pjc(379, 18018, 23); }
        public static string pxu() { return pjb[380] ?? pjc(380, 18041, 8); }
        public static string pxv() { return pjb[381] ?? pjc(381, 18049, 12); }
        public static string pxw() { return pjb[382] ?? pjc(382, 18061, 9); }
        /// <summary>
        /// Every accessor takes no arguments and returns string, so callers cannot choose the slot
        /// at run time; getting a different string means calling a different accessor.
        /// </summary>
        public static string pxx() { return pjb[383] ?? pjc(383, 18070, 22); }
        public static string pxy() { return pjb[384] ?? pjc(384, 18092, 15); }
        public static string pxz() { return pjb[385] ?? pjc(385, 18107, 29); }
        public static string pya() { return pjb[386] ?? pjc(386, 18136, 29); }
        /// <summary>
        /// No lock surrounds the read and the fallback. Two threads that both find pjb[387] null
        /// may therefore each call pjc(387, 18165, 56), and each gets whatever pjc returns for
        /// those arguments.
        /// </summary>
        public static string pyb() { return pjb[387] ?? pjc(387, 18165, 56); }
        public static string pyc() { return pjb[388] ?? pjc(388, 18221, 21); }
        public static string pyd() { return pjb[389] ?? pjc(389, 18242, 11); }
        public static string pye() { return pjb[390] ?? pjc(390, 18253, 27); }
        public static string pyf() { return pjb[391] ?? pjc(391, 18280, 68); }
        public static string pyg() { return pjb[392] ?? pjc(392, 18348, 31); }
        /// <summary>
        /// 18379 + 93 = 18472, the start of pyi. Ranges over 90 long appear throughout the list
        /// without breaking the contiguous layout.
        /// </summary>
        public static string pyh() { return pjb[393] ?? pjc(393, 18379, 93); }
        public static string pyi() { return pjb[394] ?? pjc(394, 18472, 29); }
        public static string pyj() { return pjb[395] ?? pjc(395, 18501, 76); }
        public static string pyk() { return pjb[396] ?? pjc(396, 18577, 33); }
        public static string pyl() { return pjb[397] ?? pjc(397, 18610, 101); }
        public static string pym() { return pjb[398] ?? pjc(398, 18711, 25); }
        public static string pyn() { return pjb[399] ?? pjc(399, 18736, 74); }
        /// <summary>
        /// Slot 400 is simply the next slot after 399; nothing in the code treats round slot
        /// numbers or round starts specially.
        /// </summary>
        public static string pyo() { return pjb[400] ?? pjc(400, 18810, 20); }
        public static string pyp() { return pjb[401] ?? pjc(401, 18830, 41); }
        public static string pyq() { return pjb[402] ?? pjc(402, 18871, 24); }
        public static string pyr() { return pjb[403] ?? pjc(403, 18895, 23); }
        public static string pys() { return pjb[404] ?? pjc(404, 18918, 47); }
        /// <summary>
        /// 18918 + 47 = 18965 gives the start for this slot, 405, and 18965 + 27 = 18992 gives the
        /// start for the next.
        /// </summary>
        public static string pyt() { return pjb[405] ?? pjc(405, 18965, 27); }
        public static string pyu() { return pjb[406] ?? pjc(406, 18992, 22); }
        public static string pyv() { return pjb[407] ?? pjc(407, 19014, 43); }
        public static string pyw() { return pjb[408] ?? pjc(408, 19057, 15); }
        public static string pyx() { return pjb[409] ?? pjc(409, 19072, 87); }
        public static string pyy() { return pjb[410] ?? pjc(410, 19159, 19); }
        public static string pyz() { return pjb[411] ?? pjc(411, 19178, 18); }
        /// <summary>
        /// Trace for pza: if pjb[412] is null, pjc receives 412, 19196 and 93, and the following
        /// start, 19289, equals 19196 + 93.
        /// </summary>
        public static string pza() { return pjb[412] ?? pjc(412, 19196, 93); }
        public static string pzb() { return pjb[413] ?? pjc(413, 19289, 18); }
        public static string pzc() { return pjb[414] ?? pjc(414, 19307, 89); }
        public static string pzd() { return pjb[415] ?? pjc(415, 19396, 16); }
        public static string pze() { return pjb[416] ?? pjc(416, 19412, 37); }
        public static string pzf() { return pjb[417] ?? pjc(417, 19449, 20); }
        /// <summary>
        /// pzf's start 19449 plus its length 20 gives 19469, the start of this 9-long range for
        /// slot 418.
        /// </summary>
        public static string pzg() { return pjb[418] ?? pjc(418, 19469, 9); }
        public static string pzh() { return pjb[419] ?? pjc(419, 19478, 16); }
        public static string pzi() { return pjb[420] ?? pjc(420, 19494, 18); }
        public static string pzj() { return pjb[421] ?? pjc(421, 19512, 48); }
        public static string pzk() { return pjb[422] ?? pjc(422, 19560, 18); }
        public static string pzl() { return pjb[423] ?? pjc(423, 19578, 66); }
        public static string pzm() { return pjb[424] ?? pjc(424, 19644, 22); }
        public static string pzn() { return pjb[425] ?? pjc(425, 19666, 22); }
        public static string pzo() { return pjb[426] ?? pjc(426, 19688, 15); }
        public static string pzp() { return pjb[427] ?? pjc(427, 19703, 66); }
        /// <summary>
        /// 19703 + 66 = 19769. Lengths repeat across lines, but no two lines share a start.
        /// </summary>
        public static string pzq() { return pjb[428] ?? pjc(428, 19769, 16); }
        public static string pzr() { return pjb[429] ?? pjc(429, 19785, 48); }
        public static string pzs() { return pjb[430] ?? pjc(430, 19833, 20); }
        public static string pzt() { return pjb[431] ?? pjc(431, 19853, 18); }
        public static string pzu() { return pjb[432] ?? pjc(432, 19871, 21); }
        public static string pzv() { return pjb[433] ?? pjc(433, 19892, 85); }
        public static string pzw() { return pjb[434] ?? pjc(434, 19977, 25); }
        public static string pzx() { return pjb[435] ?? pjc(435, 20002, 38); }
        public static string pzy() { return pjb[436] ?? pjc(436, 20040, 25); }
        public static string pzz() { return pjb[437] ?? pjc(437, 20065, 73); }
        /// <summary>
        /// Names run out of the pzz form here and continue as qaa, while slot and start carry on
        /// unbroken: slot 438 follows 437, and 20138 = 20065 + 73.
        /// </summary>
        public static string qaa() { return pjb[438] ?? pjc(438, 20138, 29); }
        public static string qab() { return pjb[439] ?? pjc(439, 20167, 21); }
        public static string qac() { return pjb[440] ?? pjc(440, 20188, 75); }
        public static string qad() { return pjb[441] ?? pjc(441, 20263, 25); }
        public static string qae() { return pjb[442] ?? pjc(442, 20288, 71); }
        public static string qaf() { return pjb[443] ?? pjc(443, 20359, 16); }
        /// <summary>
        /// Neighbouring lines with equal lengths, 16 for qaf and for qag, still get different
        /// starts, 20359 and 20375. No two accessors therefore pass pjc the same range.
        /// </summary>
        public static string qag() { return pjb[444] ?? pjc(444, 20375, 16); }
        public static string qah() { return pjb[445] ?? pjc(445, 20391, 40); }
        public static string qai() { return pjb[446] ?? pjc(446, 20431, 22); }
        public static string qaj() { return pjb[447] ?? pjc(447, 20453, 61); }
        public static string qak() { return pjb[448] ?? pjc(448, 20514, 13); }
        public static string qal() { return pjb[449] ?? pjc(449, 20527, 16); }
        public static string qam() { return pjb[450] ?? pjc(450, 20543, 17); }
        public static string qan() { return pjb[451] ?? pjc(451, 20560, 17); }
        public static string qao() { return pjb[452] ?? pjc(452, 20577, 15); }
        /// <summary>
        /// 20577 + 15 = 20592 starts this 14-long range, and qaq then starts at 20606.
        /// </summary>
        public static string qap() { return pjb[453] ?? pjc(453, 20592, 14); }
        public static string qaq() { return pjb[454] ?? pjc(454, 20606, 19); }
        public static string qar() { return pjb[455] ?? pjc(455, 20625, 18); }
        public static string qas() { return pjb[456] ?? pjc(456, 20643, 29); }
        public static string qat() { return pjb[457] ?? pjc(457, 20672, 9); }
        public static string qau() { return pjb[458] ?? pjc(458, 20681, 13); }
        public static string qav() { return pjb[459] ?? pjc(459, 20694, 10); }
        public static string qaw() { return pjb[460] ?? pjc(460, 20704, 30); }
        public static string qax() { return pjb[461] ?? pjc(461, 20734, 14); }
        public static string qay() { return pjb[462] ?? pjc(462, 20748, 14); }
        /// <summary>
        /// Slot 463 starts at 20762 = 20748 + 14, directly after qay's range.
        /// </summary>
        public static string qaz() { return pjb[463] ?? pjc(463, 20762, 17); }
        public static string qba() { return pjb[464] ?? pjc(464, 20779, 45); }
        public static string qbb() { return pjb[465] ?? pjc(465, 20824, 15); }
        public static string qbc() { return pjb[466] ?? pjc(466, 20839, 63); }
        public static string qbd() { return pjb[467] ?? pjc(467, 20902, 22); }
        public static string qbe() { return pjb[468] ?? pjc(468, 20924, 78); }
        public static string qbf() { return pjb[469] ?? pjc(469, 21002, 9); }
        public static string qbg() { return pjb[470] ?? pjc(470, 21011, 30); }
        public static string qbh() { return pjb[471] ?? pjc(471, 21041, 13); }
        public static string qbi() { return pjb[472] ?? pjc(472, 21054, 22); }
        public static string qbj() { return pjb[473] ?? pjc(473, 21076, 57); }
        public static string qbk() { return pjb[474] ?? pjc(474, 21133, 81); }
        public static string qbl() { return pjb[475] ?? pjc(475, 21214, 8); }
        public static string qbm() { return pjb[476] ?? pjc(476, 21222, 96); }
        public static string qbn() { return pjb[477] ?? pjc(477, 21318, 15); }
        /// <summary>
        /// 109 is the longest range up to this point, and 21333 + 109 = 21442 feeds qbp.
        /// </summary>
        public static string qbo() { return pjb[478] ?? pjc(478, 21333, 109); }
        public static string qbp() { return pjb[479] ?? pjc(479, 21442, 7); }
        public static string qbq() { return pjb[480] ?? pjc(480, 21449, 23); }
        public static string qbr() { return pjb[481] ?? pjc(481, 21472, 14); }
        public static string qbs() { return pjb[482] ?? pjc(482, 21486, 40); }
        /// <summary>
        /// 21486 + 40 = 21526. This line's arguments are fixed constants, unaffected by which
        /// accessors ran earlier.
        /// </summary>
        public static string qbt() { return pjb[483] ?? pjc(483, 21526, 10); }
        public static string qbu() { return pjb[484] ?? pjc(484, 21536, 55); }
        public static string qbv() { return pjb[485] ?? pjc(485, 21591, 17); }
        public static string qbw() { return pjb[486] ?? pjc(486, 21608, 44); }
        public static string qbx() { return pjb[487] ?? pjc(487, 21652, 13); }
        public static string qby() { return pjb[488] ?? pjc(488, 21665, 89); }
        public static string qbz() { return pjb[489] ?? pjc(489, 21754, 25); }
        public static string qca() { return pjb[490] ?? pjc(490, 21779, 30); }
        public static string qcb() { return pjb[491] ?? pjc(491, 21809, 30); }
        public static string qcc() { return pjb[492] ?? pjc(492, 21839, 43); }
        public static string qcd() { return pjb[493] ?? pjc(493, 21882, 15); }
        public static string qce() { return pjb[494] ?? pjc(494, 21897, 65); }
        public static string qcf() { return pjb[495] ?? pjc(495, 21962, 22); }
        public static string qcg() { return pjb[496] ?? pjc(496, 21984, 28); }
        public static string qch() { return pjb[497] ?? pjc(497, 22012, 26); }
        public static string qci() { return pjb[498] ?? pjc(498, 22038, 33); }
        public static string qcj() { return pjb[499] ?? pjc(499, 22071, 26); }
        public static string qck() { return pjb[500] ?? pjc(500, 22097, 27); }
        public static string qcl() { return pjb[501] ?? pjc(501, 22124, 61); }
        public static string qcm() { return pjb[502] ?? pjc(502, 22185, 31); }
        public static string qcn() { return pjb[503] ?? pjc(503, 22216, 38); }
        public static string qco() { return pjb[504] ?? pjc(504, 22254, 59); }
        public static string qcp() { return pjb[505] ?? pjc(505, 22313, 27); }
        public static string qcq() { return pjb[506] ?? pjc(506, 22340, 63); }
        public static string qcr() { return pjb[507] ?? pjc(507, 22403, 31); }
        /// <summary>
        /// 22403 + 31 = 22434 gives the start for slot 508.
        /// </summary>
        public static string qcs() { return pjb[508] ?? pjc(508, 22434, 61); }
        public static string qct() { return pjb[509] ?? pjc(509, 22495, 35); }
        public static string qcu() { return pjb[510] ?? pjc(510, 22530, 13); }
        public static string qcv() { return pjb[511] ?? pjc(511, 22543, 86); }
        public static string qcw() { return pjb[512] ?? pjc(512, 22629, 20); }
        public static string qcx() { return pjb[513] ?? pjc(513, 22649, 68); }
        public static string qcy() { return pjb[514] ?? pjc(514, 22717, 24); }
        public static string qcz() { return pjb[515] ?? pjc(515, 22741, 16); }
        public static string qda() { return pjb[516] ?? pjc(516, 22757, 18); }
        public static string qdb() { return pjb[517] ?? pjc(517, 22775, 58); }
        public static string qdc() { return pjb[518] ?? pjc(518, 22833, 33); }
        public static string qdd() { return pjb[519] ?? pjc(519, 22866, 16); }
        public static string qde() { return pjb[520] ?? pjc(520, 22882, 14); }
        public static string qdf() { return pjb[521] ?? pjc(521, 22896, 37); }
        public static string qdg() { return pjb[522] ?? pjc(522, 22933, 35); }
        public static string qdh() { return pjb[523] ?? pjc(523, 22968, 60); }
        public static string qdi() { return pjb[524] ?? pjc(524, 23028, 55); }
        public static string qdj() { return pjb[525] ?? pjc(525, 23083, 57); }
        public static string qdk() { return pjb[526] ?? pjc(526, 23140, 51); }
        public static string qdl() { return pjb[527] ?? pjc(527, 23191, 45); }
        public static string qdm() { return pjb[528] ?? pjc(528, 23236, 45); }
        public static string qdn() { return pjb[529] ?? pjc(529, 23281, 46); }
        public static string qdo() { return pjb[530] ?? pjc(530, 23327, 29); }
        public static string qdp() { return pjb[531] ?? pjc(531, 23356, 53); }
        public static string qdq() { return pjb[532] ?? pjc(532, 23409, 55); }
        public static string qdr() { return pjb[533] ?? pjc(533, 23464, 46); }
        public static string qds() { return pjb[534] ?? pjc(534, 23510, 54); }
        public static string qdt() { return pjb[535] ?? pjc(535, 23564, 52); }
        public static string qdu() { return pjb[536] ?? pjc(536, 23616, 40); }
        public static string qdv() { return pjb[537] ?? pjc(537, 23656, 54); }
        public static string qdw() { return pjb[538] ?? pjc(538, 23710, 53); }
        public static string qdx() { return pjb[539] ?? pjc(539, 23763, 49); }
        public static string qdy() { return pjb[540] ?? pjc(540, 23812, 64); }
        public static string qdz() { return pjb[541] ?? pjc(541, 23876, 53); }
        public static string qea() { return pjb[542] ?? pjc(542, 23929, 31); }
        /// <summary>
        /// 23929 + 31 = 23960 gives the start for slot 543.
        /// </summary>
        public static string qeb() { return pjb[543] ?? pjc(543, 23960, 26); }
        public static string qec() { return pjb[544] ?? pjc(544, 23986, 39); }
        public static string qed() { return pjb[545] ?? pjc(545, 24025, 31); }
        public static string qee() { return pjb[546] ?? pjc(546, 24056, 53); }
        public static string qef() { return pjb[547] ?? pjc(547, 24109, 72); }
        public static string qeg() { return pjb[548] ?? pjc(548, 24181, 56); }
        public static string qeh() { return pjb[549] ?? pjc(549, 24237, 70); }
        public static string qei() { return pjb[550] ?? pjc(550, 24307, 31); }
        public static string qej() { return pjb[551] ?? pjc(551, 24338, 64); }
        public static string qek() { return pjb[552] ?? pjc(552, 24402, 56); }
        public static string qel() { return pjb[553] ?? pjc(553, 24458, 78); }
        public static string qem() { return pjb[554] ?? pjc(554, 24536, 16); }
        public static string qen() { return pjb[555] ?? pjc(555, 24552, 16); }
        public static string qeo() { return pjb[556] ?? pjc(556, 24568, 18); }
        public static string qep() { return pjb[557] ?? pjc(557, 24586, 22); }
        /// <summary>
        /// 24586 + 22 = 24608 starts this 8-long range, and 24608 + 8 = 24616 starts qer.
        /// </summary>
        public static string qeq() { return pjb[558] ?? pjc(558, 24608, 8); }
        public static string qer() { return pjb[559] ?? pjc(559, 24616, 21); }
        public static string qes() { return pjb[560] ?? pjc(560, 24637, 16); }
        public static string qet() { return pjb[561] ?? pjc(561, 24653, 19); }
        public static string qeu() { return pjb[562] ?? pjc(562, 24672, 23); }
        public static string qev() { return pjb[563] ?? pjc(563, 24695, 20); }
        public static string qew() { return pjb[564] ?? pjc(564, 24715, 62); }
        public static string qex() { return pjb[565] ?? pjc(565, 24777, 49); }
        public static string qey() { return pjb[566] ?? pjc(566, 24826, 38); }
        public static string qez() { return pjb[567] ?? pjc(567, 24864, 60); }
        /// <summary>
        /// 175 is longer than every earlier range. 24924 + 175 = 25099 is where qfb starts, so the
        /// chain tolerates a large single range.
        /// </summary>
        public static string qfa() { return pjb[568] ?? pjc(568, 24924, 175); }
        public static string qfb() { return pjb[569] ?? pjc(569, 25099, 16); }
        public static string qfc() { return pjb[570] ?? pjc(570, 25115, 52); }
        public static string qfd() { return pjb[571] ?? pjc(571, 25167, 33); }
        public static string qfe() { return pjb[572] ?? pjc(572, 25200, 49); }
        public static string qff() { return pjb[573] ?? pjc(573, 25249, 85); }
        public static string qfg() { return pjb[574] ?? pjc(574, 25334, 15); }
        public static string qfh() { return pjb[575] ?? pjc(575, 25349, 14); }
        public static string qfi() { return pjb[576] ?? pjc(576, 25363, 10); }
        public static string qfj() { return pjb[577] ?? pjc(577, 25373, 4); }
        /// <summary>
        /// Length 1 still advances the chain by one: 25377 + 1 = 25378, the start of qfl. Short
        /// ranges like this one and the nearby lengths of 2 and 4 go through the same null check as
        /// any other slot.
        /// </summary>
        public static string qfk() { return pjb[578] ?? pjc(578, 25377, 1); }
        public static string qfl() { return pjb[579] ?? pjc(579, 25378, 23); }
        public static string qfm() { return pjb[580] ?? pjc(580, 25401, 2); }
        public static string qfn() { return pjb[581] ?? pjc(581, 25403, 8); }
        public static string qfo() { return pjb[582] ?? pjc(582, 25411, 11); }
        /// <summary>
        /// 25411 + 11 = 25422 starts this slot, and its length of 2 leads to 25424 for qfq.
        /// </summary>
        public static string qfp() { return pjb[583] ?? pjc(583, 25422, 2); }
        public static string qfq() { return pjb[584] ?? pjc(584, 25424, 20); }
        public static string qfr() { return pjb[585] ?? pjc(585, 25444, 9); }
        public static string qfs() { return pjb[586] ?? pjc(586, 25453, 52); }
        public static string qft() { return pjb[587] ?? pjc(587, 25505, 89); }
        public static string qfu() { return pjb[588] ?? pjc(588, 25594, 9); }
        public static string qfv() { return pjb[589] ?? pjc(589, 25603, 7); }
        /// <summary>
        /// 25610 + 156 = 25766, the start of qfx.
        /// </summary>
        public static string qfw() { return pjb[590] ?? pjc(590, 25610, 156); }
        public static string qfx() { return pjb[591] ?? pjc(591, 25766, 25); }
        public static string qfy() { return pjb[592] ?? pjc(592, 25791, 21); }
        public static string qfz() { return pjb[593] ?? pjc(593, 25812, 100); }
        public static string qga() { return pjb[594] ?? pjc(594, 25912, 16); }
        public static string qgb() { return pjb[595] ?? pjc(595, 25928, 34); }
        public static string qgc() { return pjb[596] ?? pjc(596, 25962, 42); }
        public static string qgd() { return pjb[597] ?? pjc(597, 26004, 29); }
        /// <summary>
        /// This is another length-1 range, 26033 + 1 = 26034. Slot 598 still steps by one from 597,
        /// whatever the range size.
        /// </summary>
        public static string qge() { return pjb[598] ?? pjc(598, 26033, 1); }
        public static string qgf() { return pjb[599] ?? pjc(599, 26034, 33); }
        public static string qgg() { return pjb[600] ?? pjc(600, 26067, 12); }
        public static string qgh() { return pjb[601] ?? pjc(601, 26079, 12); }
        public static string qgi() { return pjb[602] ?? pjc(602, 26091, 7); }
        public static string qgj() { return pjb[603] ?? pjc(603, 26098, 94); }
        public static string qgk() { return pjb[604] ?? pjc(604, 26192, 17); }
        public static string qgl() { return pjb[605] ?? pjc(605, 26209, 6); }
        public static string qgm() { return pjb[606] ?? pjc(606, 26215, 16); }
        public static string qgn() { return pjb[607] ?? pjc(607, 26231, 17); }
        /// <summary>
        /// 26231 + 17 = 26248 gives the start for slot 608.
        /// </summary>
        public static string qgo() { return pjb[608] ?? pjc(608, 26248, 24); }
        public static string qgp() { return pjb[609] ?? pjc(609, 26272, 7); }
        public static string qgq() { return pjb[610] ?? pjc(610, 26279, 7); }
        public static string qgr() { return pjb[611] ?? pjc(611, 26286, 4); }
        public static string qgs() { return pjb[612] ?? pjc(612, 26290, 12); }
        public static string qgt() { return pjb[613] ?? pjc(613, 26302, 108); }
        public static string qgu() { return pjb[614] ?? pjc(614, 26410, 20); }
        public static string qgv() { return pjb[615] ?? pjc(615, 26430, 5); }
        public static string qgw() { return pjb[616] ?? pjc(616, 26435, 15); }
        public static string qgx() { return pjb[617] ?? pjc(617, 26450, 47); }
        public static string qgy() { return pjb[618] ?? pjc(618, 26497, 41); }
        public static string qgz() { return pjb[619] ?? pjc(619, 26538, 56); }
        public static string qha() { return pjb[620] ?? pjc(620, 26594, 12); }
        /// <summary>
        /// This range is 134 long: 26606 + 134 = 26740 for qhc.
        /// </summary>
        public static string qhb() { return pjb[621] ?? pjc(621, 26606, 134); }
        public static string qhc() { return pjb[622] ?? pjc(622, 26740, 21); }
        public static string qhd() { return pjb[623] ?? pjc(623, 26761, 97); }
        public static string qhe() { return pjb[624] ?? pjc(624, 26858, 6); }
        public static string qhf() { return pjb[625] ?? pjc(625, 26864, 8); }
        public static string qhg() { return pjb[626] ?? pjc(626, 26872, 71); }
        public static string qhh() { return pjb[627] ?? pjc(627, 26943, 3); }
        public static string qhi() { return pjb[628] ?? pjc(628, 26946, 19); }
        public static string qhj() { return pjb[629] ?? pjc(629, 26965, 13); }
        /// <summary>
        /// 26978 + 126 = 27104, the start of qhl.
        /// </summary>
        public static string qhk() { return pjb[630] ?? pjc(630, 26978, 126); }
        public static string qhl() { return pjb[631] ?? pjc(631, 27104, 7); }
        /// <summary>
        /// The run from qhm through qhv keeps lengths between 10 and 13 (27111 + 10 = 27121, and so
        /// on), without changing how each slot is looked up.
        /// </summary>
        public static string qhm() { return pjb[632] ?? pjc(632, 27111, 10); }
        public static string qhn() { return pjb[633] ?? pjc(633, 27121, 10); }
        public static string qho() { return pjb[634] ?? pjc(634, 27131, 11); }
        public static string qhp() { return pjb[635] ?? pjc(635, 27142, 12); }
        public static string qhq() { return pjb[636] ?? pjc(636, 27154, 13); }
        public static string qhr() { return pjb[637] ?? pjc(637, 27167, 12); }
        public static string qhs() { return pjb[638] ?? pjc(638, 27179, 10); }
        public static string qht() { return pjb[639] ?? pjc(639, 27189, 11); }
        public static string qhu() { return pjb[640] ?? pjc(640, 27200, 13); }
        public static string qhv() { return pjb[641] ?? pjc(641, 27213, 10); }
        public static string qhw() { return pjb[642] ?? pjc(642, 27223, 24); }
        /// <summary>
        /// 27223 + 24 = 27247. From here the lengths grow again, to 59, 54, 39, 86 and 133.
        /// </summary>
        public static string qhx() { return pjb[643] ?? pjc(643, 27247, 59); }
        public static string qhy() { return pjb[644] ?? pjc(644, 27306, 54); }
        public static string qhz() { return pjb[645] ?? pjc(645, 27360, 39); }
        public static string qia() { return pjb[646] ?? pjc(646, 27399, 86); }
        public static string qib() { return pjb[647] ?? pjc(647, 27485, 133); }
        public static string qic() { return pjb[648] ?? pjc(648, 27618, 111); }
        public static string qid() { return pjb[649] ?? pjc(649, 27729, 107); }
        public static string qie() { return pjb[650] ?? pjc(650, 27836, 50); }
        public static string qif() { return pjb[651] ?? pjc(651, 27886, 4); }
        public static string qig() { return pjb[652] ?? pjc(652, 27890, 58); }
        /// <summary>
        /// 27948 + 138 = 28086, the start of qii.
        /// </summary>
        public static string qih() { return pjb[653] ?? pjc(653, 27948, 138); }
        public static string qii() { return pjb[654] ?? pjc(654, 28086, 62); }
        public static string qij() { return pjb[655] ?? pjc(655, 28148, 55); }
        public static string qik() { return pjb[656] ?? pjc(656, 28203, 90); }
        public static string qil() { return pjb[657] ?? pjc(657, 28293, 57); }
        public static string qim() { return pjb[658] ?? pjc(658, 28350, 40); }
        public static string qin() { return pjb[659] ?? pjc(659, 28390, 80); }
        public static string qio() { return pjb[660] ?? pjc(660, 28470, 78); }
        public static string qip() { return pjb[661] ?? pjc(661, 28548, 11); }
        public static string qiq() { return pjb[662] ?? pjc(662, 28559, 69); }
        /// <summary>
        /// 28559 + 69 = 28628 gives the start for slot 663.
        /// </summary>
        public static string qir() { return pjb[663] ?? pjc(663, 28628, 64); }
        public static string qis() { return pjb[664] ?? pjc(664, 28692, 101); }
        public static string qit() { return pjb[665] ?? pjc(665, 28793, 12); }
        public static string qiu() { return pjb[666] ?? pjc(666, 28805, 16); }
        public static string qiv() { return pjb[667] ?? pjc(667, 28821, 19); }
        public static string qiw() { return pjb[668] ?? pjc(668, 28840, 19); }
        public static string qix() { return pjb[669] ?? pjc(669, 28859, 2); }
        public static string qiy() { return pjb[670] ?? pjc(670, 28861, 17); }
        public static string qiz() { return pjb[671] ?? pjc(671, 28878, 2); }
        /// <summary>
        /// Slot 672 has length 1 and starts right where qiz's 2-long range ends: 28878 + 2 = 28880.
        /// </summary>
        public static string qja() { return pjb[672] ?? pjc(672, 28880, 1); }
        public static string qjb() { return pjb[673] ?? pjc(673, 28881, 5); }
        public static string qjc() { return pjb[674] ?? pjc(674, 28886, 2); }
        public static string qjd() { return pjb[675] ?? pjc(675, 28888, 27); }
        public static string qje() { return pjb[676] ?? pjc(676, 28915, 2); }
        public static string qjf() { return pjb[677] ?? pjc(677, 28917, 2); }
        /// <summary>
        /// After several 2-long ranges, 28917 + 2 = 28919 starts this 11-long one.
        /// </summary>
        public static string qjg() { return pjb[678] ?? pjc(678, 28919, 11); }
        public static string qjh() { return pjb[679] ?? pjc(679, 28930, 5); }
        public static string qji() { return pjb[680] ?? pjc(680, 28935, 7); }
        public static string qjj() { return pjb[681] ?? pjc(681, 28942, 19); }
        public static string qjk() { return pjb[682] ?? pjc(682, 28961, 5); }
        public static string qjl() { return pjb[683] ?? pjc(683, 28966, 16); }
        public static string qjm() { return pjb[684] ?? pjc(684, 28982, 11); }
        public static string qjn() { return pjb[685] ?? pjc(685, 28993, 9); }
        public static string qjo() { return pjb[686] ?? pjc(686, 29002, 9); }
        public static string qjp() { return pjb[687] ?? pjc(687, 29011, 15); }
        /// <summary>
        /// This range is 168 long: 29026 + 168 = 29194 for qjr.
        /// </summary>
        public static string qjq() { return pjb[688] ?? pjc(688, 29026, 168); }
        public static string qjr() { return pjb[689] ?? pjc(689, 29194, 14); }
        /// <summary>
        /// 259 is the longest range in the whole list. 29208 + 259 = 29467 is the start passed by
        /// qjt, so even this range leaves no gap or overlap.
        /// </summary>
        public static string qjs() { return pjb[690] ?? pjc(690, 29208, 259); }
        public static string qjt() { return pjb[691] ?? pjc(691, 29467, 8); }
        public static string qju() { return pjb[692] ?? pjc(692, 29475, 6); }
        /// <summary>
        /// 29475 + 6 = 29481 starts this slot, and 29481 + 8 = 29489 starts qjw.
        /// </summary>
        public static string qjv() { return pjb[693] ?? pjc(693, 29481, 8); }
        public static string qjw() { return pjb[694] ?? pjc(694, 29489, 12); }
        public static string qjx() { return pjb[695] ?? pjc(695, 29501, 6); }
        public static string qjy() { return pjb[696] ?? pjc(696, 29507, 12); }
        /// <summary>
        /// The last slot, 697, covers 29519 up to 29531 (29519 + 12). A new accessor placed after
        /// it would take slot 698 and start 29531. Inserting one earlier while keeping the chain
        /// means shifting every later slot and start.
        /// </summary>
        public static string qjz() { return pjb[697] ?? pjc(697, 29519, 12); }
    }
}
