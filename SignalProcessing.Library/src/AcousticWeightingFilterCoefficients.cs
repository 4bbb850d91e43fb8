/*
 * Holds fixed tables of cascaded second-order IIR filter coefficients for A, B, C and D acoustic
 * weighting, and returns the one that matches a requested weighting and sampling rate. One integer
 * table lists the supported rates. Four parallel arrays hold the filters, one array per weighting,
 * and each is indexed by the rate's position in that integer table. GetFilterStructure first finds
 * the rate's position, then picks the array for the weighting and returns the element at that
 * position. All tables are static readonly and are built once during type initialization; nothing
 * is computed at call time, and every failure is raised as NotImplementedException.
 */
using System;

using SignalProcessing.Library;

namespace SignalProcessing.Library {
	/// <summary>
	/// Coefficients for discretized acoustic weight filters for A, B, C or D weighting.
	/// </summary>
	internal static class AcousticWeightingFilterCoefficients {
		/// <summary>
		/// Supported sampling rates in hertz. An entry's position is the index used in all four
		/// weighting arrays below, so this order is a contract and not a sort. The table holds 21
		/// rates in four groups: seven powers of two from 262144 down to 4096, then 96000 to 12000,
		/// then 88200 to 11025, then 102400 to 3200. Each weighting array currently has 21 filters
		/// in this same order. To add a rate, append it here and append its filter at the same
		/// position in every weighting array. Inserting a rate in the middle shifts every later
		/// index and pairs rates with the wrong coefficients.
		/// </summary>
		private static readonly int[] acousticWeightingFrequencies = new int[] {
			262144, 131072, 65536, 32768, 16384, 8192, 4096,
			96000, 48000, 24000, 12000, 88200, 44100, 22050, 11025,
			102400, 51200, 25600, 12800, 6400, 3200
		};

		// A Weighting filters - order in the array follows acousticWeightingFrequencies
		private static readonly IIRBiQuadSections<double>[] AWeightingFilters = new IIRBiQuadSections<double>[] {
			new IIRBiQuadSections<double>(       // 262144
				new double[] {
					0.06127672894197, 0.019289046663168, -0.00062418521544, 1.0, -1.49332588458973, 0.557505549396427, // SOS section 1
					1.0, -2.0, 1.0, 1.0, -1.99901279167102, 0.999013035316096, // SOS section 2
					1.0, -2.0, 1.0, 1.0, -1.97989311414792, 0.979938287782709 // SOS section 3
				}
			),
			new IIRBiQuadSections<double>(       // 131072
				new double[] {
					0.18564265392533, 0.05749457473234, -0.002178266240322, 1.0, -1.1156751502869, 0.311182760241925, // SOS section 1
					1.0, -2.0, 1.0, 1.0, -1.99802607063219, 0.998027044731479, // SOS section 2
					1.0, -2.0, 1.0, 1.0, -1.96010016788495, 0.960279047862508 // SOS section 3
				}
			),
			new IIRBiQuadSections<double>(       // 65536
				new double[] {
					0.446855104802597, 0.128561908216674, -0.007878930871264, 1.0, -0.628437681827314, 0.098733479985122, // SOS section 1
					1.0, -2.0, 1.0, 1.0, -1.99605408946296, 0.99605798201545, // SOS section 2
					1.0, -2.0, 1.0, 1.0, -1.92143457241758, 0.922135849763724 // SOS section 3
				}
			),
			new IIRBiQuadSections<double>(        // 32768
				new double[] {
					1.15359449387 , -2.30718874931,  1.15359449387, 1.0, -1.84763908386, 0.850334525108,
					0.697098255157, -1.39419651031,  0.697098255157, 1.0, -1.13523066044, 0.138624072075,
					1.0, 0.0, 0.0, 1.0, -1.19059586525, 0.19377104938
				}
			),
			new IIRBiQuadSections<double>(        // 16384
				new double[] {
					1.06651568413, -2.13303112984, 1.06651568413,
					1.0, -1.71310126781, 0.723068833351,
					0.888633847237, -1.77726769447, 0.888633847237,
					1.0, -1.05041515827, 0.057824999094,
					1.0, 0.0, 0.0,
					1.0, -1.05041515827, 0.0578250065446
				}
			),
			new IIRBiQuadSections<double>(        // 8192
				new double[] {
					0.916530549526, -1.83306109905, 0.916530549526,
					1.0, -1.48857831955, 0.522828519344,
					0.984775304794, -1.96955060959, 0.984775304794,
					1.0, -0.984316051006, -8.74330089573e-06,
					1.0, 0.0, 0.0,
					1.0, -0.984317421913, -7.35596540835e-06
				}
			),
			new IIRBiQuadSections<double>(        // 4096
				new double[] {
					0.694362044334, -1.38872408867, 0.694362044334,
					1.0, -1.17020833492, 0.273349642754,
					0.969397783279, -1.93879556656, 0.969397783279,
					1.0, -0.968895554543, 6.95361412895e-09,
					1.0, 0.0, 0.0,
					1.0, -0.968895554543, 7.48641415527e-09
				}
			),
			new IIRBiQuadSections<double>(       // 96000
				new double[] {
					0.284551009845583, 0.087658654338859, -0.004562879087803, 1.0, -0.903447315334766, 0.204054262896399, // SOS section 1
					1.0, -2.0, 1.0, 1.0, -1.99730541442043, 0.997307229618296, // SOS section 2
					1.0, -2.0, 1.0, 1.0, -1.94583350272848, 0.946164514698491 // SOS section 3
				}
			),
			new IIRBiQuadSections<double>(       // 48000
				new double[] {
					0.596306607780146, 0.150464653619356, -0.017918694185043, 1.0, -0.433738897396371, 0.047032357778655, // SOS section 1
					1.0, -2.0, 1.0, 1.0, -1.99461445923659, 0.994621710248921, // SOS section 2
					1.0, -2.0, 1.0, 1.0, -1.89393899094361, 0.895227288874631 // SOS section 3
				}
			),
			new IIRBiQuadSections<double>(       // 24000
				new double[] {
					0.850313269209985, 0.199842391247724, 0.0, 1.0, -0.06655339860332, 0.001107338716413, // SOS section 1
					1.0, -2.0, 1.0, 1.0, -1.98924342049784, 0.989272346498488, // SOS section 2
					1.0, -2.0, 1.0, 1.0, -1.79661688218738, 0.801497493663126 // SOS section 3
				}
			),
			new IIRBiQuadSections<double>(      // 12000
				new double[] {
					1.02082501434874, 0.187732641485192, 0.0, 1.0, 0.206815770994541, 0.010693190783017, // SOS section 1
					1.0, -2.0, 1.0, 1.0, -1.97854469299698, 0.978659775546624, // SOS section 2
					1.0, -2.0, 1.0, 1.0, -1.62483253665326, 0.642391321840997 // SOS section 3
				}
			),
			new IIRBiQuadSections<double>(       // 88200
				new double[] {
					  0.317266448,  -0.206578634,  -0.110687813, 1.0, -1.419821074, 0.420669671, // SOS section 1
					  1.0, -1.045328684,  0.045328684, 1.0, -1.419821074, 0.420669671, // SOS section 2
					  1.0, -2.0, 1.0, 1.0, -1.941154188, 0.941545384 // SOS section 3
				}
			),
			new IIRBiQuadSections<double>(       // 44100
				new double[] {
					 0.638441673,  -0.428743602,  -0.209698071, 1.0, -1.189590109, 0.191956473, // SOS section 1
					 1.0, -1.090959614,  0.090959614,  1.0, -1.189590109, 0.191956473, // SOS section 2
					 1.0, -2.0, 1.0, 1.0, -1.884980279, 0.886498971 // SOS section 3
				}
			),
			new IIRBiQuadSections<double>(       // 22050
				new double[] {
					0.899380545,   -0.69930365,   -0.200076895, 1.0, -1.004695807, 0.010486599, // SOS section 1
					1.0, -1.0,  0.0, 1.0, -0.994147474, 0.0,               // SOS section 2
					1.0, -2.0, 1.0, 1.0, -1.780244067, 0.785971408 // SOS section 3
				}
			),
			new IIRBiQuadSections<double>(       // 11025
				new double[] {
					 0.927935913,  -0.764007701,  -0.163928212, 1.0, -0.879835836, -0.107227159, // SOS section 1
					 1.0, -1.0,  0.0, 1.0, -0.988329199, 0.0, // SOS section 2
					 1.0, -2.0, 1.0, 1.0, -1.597273335, 0.617697833 // SOS section 3
				}
			),
			new IIRBiQuadSections<double>(       // 102400
				new double[] {
					0.262192113429597, 0.080009168756108, -0.00340474580397, 1.0, -0.948295132107932, 0.2248159143949, // SOS section 1
					1.0, -2.0, 1.0, 1.0, -1.99747371960912, 0.997475315132275, // SOS section 2
					1.0, -2.0, 1.0, 1.0, -1.94915122861424, 0.949442657150279 // SOS section 3
				}
			),
			new IIRBiQuadSections<double>(       // 51200
				new double[] {
					0.56641405785672, 0.149921876597096, -0.012216438106282, 1.0, -0.463278656093342, 0.053656778297913, // SOS section 1
					1.0, -2.0, 1.0, 1.0, -1.99495063026455, 0.994957004298231, // SOS section 2
					1.0, -2.0, 1.0, 1.0, -1.90030519770786, 0.901441359216583 // SOS section 3
				}
			),
			new IIRBiQuadSections<double>(       // 25600
				new double[] {
					0.814875989170283, 0.191674678956466, 0.0, 1.0, -0.114581274963687, 0.003282217143076, // SOS section 1
					1.0, -2.0, 1.0, 1.0, -1.98991400859646, 0.98993944040211,  // SOS section 2
					1.0, -2.0, 1.0, 1.0, -1.80831658018258, 0.812635491394815 // SOS section 3
				}
			),
			new IIRBiQuadSections<double>(       // 12800
				new double[] {
					1.014763674356, 0.17920053752438, 0.0, 1.0, 0.175439904952383, 0.007694790062425,  // SOS section 1
					1.0, -2.0, 1.0, 1.0, -1.97987888080422, 0.979980095663642, // SOS section 2
					1.0, -2.0, 1.0, 1.0, -1.64474710810214, 0.660383655454248 // SOS section 3
				}
			),
			new IIRBiQuadSections<double>(       // 6400
				new double[] {
					0.816935574, -0.692324534,   -0.124611041, 1.0, -0.850919329, -0.126476983, // SOS section 1
					1.0, -1.0,  0.0, 1.0, -0.979980096, 0.0, // SOS section 2
					1.0, -2.0, 1.0, 1.0, -1.383643887, 0.43539153 // SOS section 3
				}
			),
			new IIRBiQuadSections<double>(       // 3200
				new double[] {
					0.580070312,  -0.493815092,  -0.08625522, 1.0, -0.817544324, -0.137155552, // SOS section 1
					1.0, -1.0,  0.0, 1.0,  -0.960360988, 0.0, // SOS section 2
					1.0, -2.0, 1.0, 1.0, -1.033161853,   0.180803085 // SOS section 3
				}
			)
		};

		//B Weighting filters - order in the array follows acousticWeightingFrequencies
		private static readonly IIRBiQuadSections<double>[] BWeightingFilters = new IIRBiQuadSections<double>[] {
			new IIRBiQuadSections<double>(       // 262144
				new double[] {
					1.01056241989, -1.01056241989, 0.0, 1.0, -0.996208190918, 0.0, // SOS section 1
					0.0646551466708, -0.129310293342, 0.0646551466708, 1.0, -1.99901279167, 0.999013035319, // SOS section 2
					1.0, 0.0, 0.0, 1.0, -1.49312419866, 0.55735496816 // SOS section 3
				}
			),
			new IIRBiQuadSections<double>(       // 131072
				new double[] {
					1.00864648819, -1.00864648819, 0.0, 1.0, -0.99243080616, 0.0, // SOS section 1
					0.197104121892, -0.394208243783, 0.197104121892, 1.0, -1.99802607064, 0.998027044737, // SOS section 2
					1.0, 0.0, 0.0, 1.0, -1.11470993632, 0.310644560532 // SOS section 3
				}
			),
			new IIRBiQuadSections<double>(       // 65536
				new double[] {
					1.00482916832, -1.00482916832, 0.0, 1.0, -0.984918892384, 0.0,
					0.412177134367, -0.824354268733, 0.412177134367, 1.0, -1.35968691556, 0.36094633208,
					1.0, 0.0, 0.0, 1.0, -1.35650479517, 0.357770489867
				}
			),
			new IIRBiQuadSections<double>(       // 32768
				new double[] {
					0.99725228548, -0.99725228548,  0.0, 1.0, -0.970065176487, 0.0,
					0.697098255157, -1.39419651031,  0.697098255157, 1.0, -1.13523066044, 0.138624072075,
					1.0, 0.0, 0.0, 1.0, -1.19059586525, 0.19377104938
				}
			),
			new IIRBiQuadSections<double>(        // 16384
				new double[] {
					0.98232704401, -0.98232704401, 0.0, 1.0, -0.941026508808, 0.0,
					0.888633847237,  -1.77726769447, 0.888633847237, 1.0, -1.05041515827, 0.057824999094,
					1.0, 0.0, 0.0, 1.0, -1.05041515827, 0.0578250065446
				}
			),
			new IIRBiQuadSections<double>(        // 8192
				new double[] {
					0.953378021717,  -0.953378021717, 0.0, 1.0, -0.88553082943, 0.0,
					0.984775304794,  -1.96955060959, 0.984775304794, 1.0, -0.984316051006,  -8.74330089573e-06,
					1.0,  0.0, 0.0, 1.0, -0.984317421913, -7.35596540835e-06
				}
			),
			new IIRBiQuadSections<double>(
				new double[] {
					0.899081408978, -0.899081408978, 0.0, 1.0, -0.784164905548, 0.0,
					0.969397783279, -1.93879556656, 0.969397783279, 1.0, -0.968895554543, 6.95361412895e-09,
					1.0, 0.0, 0.0, 1.0, -0.968895554543, 7.48641415527e-09
				}
			),
			new IIRBiQuadSections<double>(       // 96000
				new double[] {
					0.235712788, -0.152404768,  -0.08330802, 1.0, -1.450376365, 0.451115054, // SOS section 1
					1.0, -1.045370667,  0.045370667, 1.0, -1.450376365, 0.451115054, // SOS section 2
					1.0, -1.0,   0.0, 1.0, -0.989679822, 0.0 // SOS section 3
				}
			),
			new IIRBiQuadSections<double>(       // 48000
				new double[] {
					0.505048499,  -0.333047933,  -0.172000566, 1.0, -1.214176678, 0.216285469, // SOS section 1
					1.0,  -1.088234808,   0.088234808, 1.0, -1.214176678, 0.216285469, // SOS section 2
					1.0, -1.0,  0.0, 1.0, -0.979466149, 0.0 // SOS section 3
				}
			),
			new IIRBiQuadSections<double>(       // 24000
				new double[] {
					0.777493945,  -0.594765703,  -0.182728242,  1.0, -1.02789841, 0.033097728, // SOS section 1
					1.0, -1.0,  0.0, 1.0, -0.99462171, 0.0, // SOS section 2
					1.0, -1.0,  0.0, 1.0, -0.959370953, 0.0 // SOS section 3
				}
			),
			new IIRBiQuadSections<double>(      // 12000
				new double[] {
					 0.901972311,  -0.736097022,  -0.165875289, 1.0, -0.885864461, -0.102298562, // SOS section 1
					 1.0, -1.0,  0.0, 1.0, -0.989272347, 0.0,  // SOS section 2
					 1.0, -1.0,  0.0, 1.0, -0.920393065, 0.0 // SOS section 3
				}
			),
			new IIRBiQuadSections<double>(     // 88200
				new double[] {
					0.263331639,  -0.171460583,  -0.091871055, 1.0, -1.419821074, 0.420669671, // SOS section 1
					1.0, -1.045328684,  0.045328684, 1.0, -1.419821074, 0.420669671, // SOS section 2
					1.0, -1.0,  0.0, 1.0, -0.988772295, 0.0 // SOS section 3
				}
			),
			new IIRBiQuadSections<double>(     // 44100
				new double[] {
					0.54283216, -0.364537319,  -0.178294841, 1.0, -1.189590109, 0.191956473, // SOS section 1
					1.0, -1.090959614,  0.090959614, 1.0, -1.189590109, 0.191956473, // SOS section 2
					1.0, -1.0,  0.0, 1.0, -0.977666124, 0.0 // SOS section 3
				}
			),
			new IIRBiQuadSections<double>(    // 22050
				new double[] {
					0.802092371,  -0.623658279,  -0.178434092, 1.0, -1.004695807, 0.010486599, // SOS section 1
					1.0, -1.0,  0.0, 1.0, -0.994147474, 0.0, // SOS section 2
					1.0, -1.0,  0.0, 1.0, -0.955859802, 0.0 // SOS section 3
				}
			),
			new IIRBiQuadSections<double>(   // 11025
				new double[] {
					0.907595812,  -0.747260862,  -0.16033495, 1.0, -0.879835836, -0.107227159, // SOS section 1
					1.0, -1.0,  0.0, 1.0, -0.988329199, 0.0, // SOS section 2
					1.0, -1.0,  0.0, 1.0,  -0.913660019, 0.0 // SOS section 3
				}
			),
			new IIRBiQuadSections<double>(   // 102400
				new double[] {
					0.216888923, -0.142493306,   -0.074395617, 1.0, -1.472884426, 0.473548651, // SOS section 1
					1.0, -1.037857775, 0.037857775, 1.0, -1.472884426, 0.473548651, // SOS section 2
					1.0, -1.0,  0.0, 1.0, -0.990321701, 0.0 // SOS section 3
				}
			),
			new IIRBiQuadSections<double>(  // 51200
				new double[] {
					0.478406361, -0.320514815,  -0.157891546, 1.0, -1.229114643, 0.231054512, // SOS section 1
					1.0,  -1.065350459, 0.065350459, 1.0, -1.229114643, 0.231054512, // SOS section 2
					1.0, -1.0,  0.0, 1.0, -0.980737071, 0.0 // SOS section 3
				}
			),
			new IIRBiQuadSections<double>(  // 25600
				new double[] {
					0.759353026, -0.580738428,  -0.178614598, 1.0, -1.052247642, 0.057001721, // SOS section 1
					1.0, -1.0,  0.0, 1.0, -0.994957004, 0.0, // SOS section 2
					1.0, -1.0,  0.0, 1.0, -0.961854921, 0.0 // SOS section 3
				}
			),
			new IIRBiQuadSections<double>(   // 12800
				new double[] {
					 0.897634336,  -0.739118063,  -0.158516273, 1.0, -0.902219488, -0.086837441, // SOS section 1
					 1.0, -1.0,  0.0, 1.0, -0.98993944, 0.0, // SOS section 2
					 1.0, -1.0,  0.0, 1.0, -0.92516955, 0.0 // SOS section 3
				}
			),
			new IIRBiQuadSections<double>(    // 6400
				new double[] {
					0.906648087,  -0.768352773,  -0.138295314, 1.0, -0.850919329, -0.126476983, // SOS section 1
					1.0, -1.0,  0.0, 1.0, -0.979980096, 0.0, // SOS section 2
					1.0, -1.0,  0.0, 1.0, -0.855886766, 0.0 // SOS section 3
				}
			),
			new IIRBiQuadSections<double>(   // 3200
				new double[] {
					 0.8380268, -0.713414,  -0.1246128, 1.0, -0.817544324, -0.137155552, // SOS section 1
					 1.0, -1.0,  0.0, 1.0, -0.960360988, 0.0, // SOS section 2
					 1.0, -1.0,  0.0, 1.0, -0.732322693, 0.0 // SOS section 3
				}
			)
		};

		// C Weighting filters - order in the array follows acousticWeightingFrequencies
		private static readonly IIRBiQuadSections<double>[] CWeightingFilters = new IIRBiQuadSections<double>[] {
			new IIRBiQuadSections<double>(         // 262144
				new double[] {
					0.049522521041414, 0.015588988442091, -0.00050445293016, 1.0, -1.49332588458973, 0.557505549396427, // SOS section 1
					1.0, -2.0, 1.0, 1.0, -1.99901279167102, 0.999013035316096, // SOS section 2
				}
			),
			new IIRBiQuadSections<double>(        // 131072
				new double[] {
					0.151554289938027, 0.046937216553441, -0.001778285250548, 1.0, -1.1156751502869, 0.311182760241925, // SOS section 1
					1.0, -2.0, 1.0, 1.0, -1.99802607063219, 0.998027044731479 // SOS section 2
				}
			),
			new IIRBiQuadSections<double>(       // 65536
				new double[] {
					0.372210879214209, 0.107086481448889, -0.006562806948701, 1.0, -0.628437681827314, 0.098733479985122, // SOS section 1
					1.0, -2.0, 1.0, 1.0, -1.99605408946296, 0.99605798201545 // SOS section 2
				}
			),
			new IIRBiQuadSections<double>(       // 32768
				new double[] {
					0.697098255157471,-1.39419651031494, 0.697098255157471, 1.0, -1.13523066043854, 0.13862407207489,
					1.0, 0.0, 0.0, 1.0, -1.19059586524963, 0.193771049380302
				}
			),
			new IIRBiQuadSections<double>(        // 16384
				new double[] {
					0.888633847236633, -1.77726769447327, 0.888633847236633, 1.0, -1.05041515827179, 0.0578249990940094,
					1.0, 0.0, 0.0, 1.0, -1.05041515827179, 0.05782500654459
				}
			),
			new IIRBiQuadSections<double>(        // 8192
				new double[] {
					0.984775304794312, -1.96955060958862, 0.984775304794312, 1.0, -0.984316051006317, -8.7433008957305e-06,
					1.0, 0.0, 0.0, 1.0, -0.984317421913147, -7.35596540835104e-06
				}
			),
			new IIRBiQuadSections<double>(      // 4096
				new double[] {
					0.969397783279419, -1.93879556655884, 0.969397783279419, 1.0, -0.968895554542542, 6.95361412894613e-09,
					1.0, 0.0, 0.0, 1.0, -0.968895554542542, 7.48641415526663e-09
				}
			),
			new IIRBiQuadSections<double>(       // 96000
				new double[] {
					0.234016246726759, 0.072090938256132, -0.003752535754398, 1.0, -0.903447315334766, 0.204054262896399, // SOS section 1
					1.0, -2.0, 1.0, 1.0, -1.99730541442043, 0.997307229618296 // SOS section 2
				}
			),
			new IIRBiQuadSections<double>(       // 48000
				new double[] {
					0.504014165717761, 0.12717671727014, -0.015145355732425, 1.0, -0.433738897396371, 0.047032357778655, // SOS section 1
					1.0, -2.0, 1.0, 1.0, -1.99461445923659, 0.994621710248921 // SOS section 2
				}
			),
			new IIRBiQuadSections<double>(     // 24000
				new double[] {
					0.75878315793889, 0.178330794322299, 0.0, 1.0, -0.06655339860332, 0.001107338716413, // SOS section 1
					1.0, -2.0, 1.0, 1.0, -1.98924342049784, 0.989272346498488 // SOS section 2
				}
			),
			new IIRBiQuadSections<double>(     // 12000
				new double[] {
					1.0125913694474, 0.186218450625198, 0.0, 1.0, 0.206815770994541, 0.010693190783017, // SOS section 1
					1.0, -2.0, 1.0, 1.0, -1.97854469299698, 0.978659775546624 // SOS section 2
				}
			),
			new IIRBiQuadSections<double>(    // 88200
				new double[] {
					0.261556044, -0.170304457, -0.091251586, 1.0, -1.419821074, 0.420669671, // SOS section 1
					1.0, -1.045328684, 0.045328684, 1.0, -1.419821074, 0.420669671 // SOS section 2
				}
			),
			new IIRBiQuadSections<double>(   // 44100
				new double[] {
					0.542214382, -0.364122452, -0.17809193, 1.0, -1.189590109, 0.191956473, // SOS section 1
					1.0, -1.090959614, 0.090959614, 1.0, -1.189590109, 0.191956473 // SOS section 2
				}
			),
			new IIRBiQuadSections<double>(     // 22050
				new double[] {
					0.810228161, -0.629984174, -0.180243986, 1.0, -1.004695807, 0.010486599, // SOS section 1
					1.0, -1.0, 0.0, 1.0, -0.994147474, 0.0 // SOS section 2
				}
			),
			new IIRBiQuadSections<double>(       // 11025
				new double[] {
					0.937489183, -0.7718733, -0.165615883, 1.0, -0.879835836, -0.107227159, // SOS section 1
					1.0, -1.0, 0.0, 1.0, -0.988329199, 0.0 // SOS section 2
				}
			),
			new IIRBiQuadSections<double>( // 102400
				new double[] {
					0.215258188906352, 0.065687058764134, -0.00279527635619, 1.0, -0.948295132107932, 0.2248159143949, // SOS section 1
					1.0, -2.0, 1.0, 1.0, -1.99747371960912, 0.997475315132275 // SOS section 2
				}
			),
			new IIRBiQuadSections<double>(      // 51200
				new double[] {
					0.477118183440823, 0.126286507949173, -0.010290501580137, 1.0, -0.463278656093342, 0.053656778297913, // SOS section 1
					1.0, -2.0, 1.0, 1.0, -1.99495063026455, 0.994957004298231 // SOS section 2
				}
			),
			new IIRBiQuadSections<double>(      // 25600
				new double[] {
					0.722256840116598, 0.169888854001478, 0.0, 1.0, -0.114581274963687, 0.003282217143076, // SOS section 1
					1.0, -2.0, 1.0, 1.0, -1.98991400859646, 0.98993944040211 // SOS section 2
				}
			),
			new IIRBiQuadSections<double>(       // 12800
				new double[] {
					0.993516227032395, 0.175448379186797, 0.0, 1.0, 0.175439904952383, 0.007694790062425, // SOS section 1
					1.0, -2.0, 1.0, 1.0, -1.97987888080422, 0.979980095663642 // SOS section 2
				}
			),
			new IIRBiQuadSections<double>(       // 6400
				new double[] {
					0.966900997, -0.819415022,  -0.147485975, 1.0, -0.850919329, -0.126476983, // SOS section 1
					1.0, -1.0, 0.0, 1.0, -0.979980096, 0.0 // SOS section 2
				}
			),
			new IIRBiQuadSections<double>(    // 3200
				new double[] {
					0.962402193, -0.819295037,  -0.143107156, 1.0, -0.817544324, -0.137155552, // SOS section 1
					1.0, -1.0, 0.0, 1.0, -0.960360988, 0.0 // SOS section 2
				}
			)
		};

		// D Weighting filters - order in the array follows acousticWeightingFrequencies
		private static readonly IIRBiQuadSections<double>[] DWeightingFilters = new IIRBiQuadSections<double>[] {
			new IIRBiQuadSections<double>(       // 262144
					new double[] {
						0.331904079184, -0.655444642553, 0.323736012883, 1.0, -1.96582657917, 0.966011748783, // SOS section 1
						-1.0, 1.0, 0.0, 1.0, -1.91578616569, 0.921209339987, // SOS section 2
						1.0, 0.0, 0.0, 1.0, 0.0, 0.0 // SOS section 3
					}
			),
			new IIRBiQuadSections<double>(        // 131072
					new double[] {
						0.633753182903, -1.23522300152, 0.602944031927, 1.0, -1.93245064181, 0.933178698788, // SOS section 1
						-1.0, 1.0, 0.0, 1.0, -1.82781795266, 0.848626648079, // SOS section 2
						1.0, 0.0, 0.0, 1.0, 0.0, 0.0 // SOS section 3
					}
			),
			new IIRBiQuadSections<double>(         // 65536
					new double[] {
						1.15424750367, -2.1885255525, 1.04475062229, 1.0, -1.86800808547, 0.870822483871,
						-1.0, 1.0, 0.0, 1.0, -1.64366517192, 0.72016718783,
						1.0, 0.0, 0.0, 1.0, 0.0, 0.0
					}
			),
			new IIRBiQuadSections<double>(      // 32768
					new double[] {
						1.69194102287, -3.01974606514, 1.38615775108, 1.0, -1.74780929089, 0.758331775665,
						1.0, -1.0, 0.0, 1.0, -1.26516914368, 0.521826982498,
						1.0, 0.0, 0.0, 1.0, -0.111919298768, 0.0
					}
			),
			new IIRBiQuadSections<double>(       // 16384
					new double[] {
						2.24511146545, -3.47297596931, 1.50692868233, 1.0, -1.53817355633, 0.575067102909,
						1.0, -1.0, 0.0, 1.0, -0.572857797146, 0.288029938936,
						1.0, 0.0, 0.0, 1.0, -0.130559027195, 0.0
					}
			),
			new IIRBiQuadSections<double>(        // 8192
					new double[] {
						2.00703430176, -2.08394980431, 0.883344113827, 1.0, -1.21584355831, 0.330702185631,
						1.0, -1.0, 0.0, 1.0, 0.241843447089, 0.0789609774947,
						1.0, 0.0, 0.0, 1.0, -0.125970393419, 0.0
					}
			),
			new IIRBiQuadSections<double>(       // 4096
					new double[] {
						1.07640528679, -0.225198298693, 0.233109399676, 1.0, -0.816871285439,  0.109363935888,
						-1.0, 1.0, 0.0, 1.0, 0.0946388319135, 0.00564802484587,
						1.0, 0.0, 0.0, 1.0, 0.107931986451, 0.0
					}
			),
			new IIRBiQuadSections<double>(       // 96000
					new double[] {
						0.740578838, -0.641797445, -0.098781393, 1.0, -1.908556117, 0.909896435, // SOS section 1
						1.0, -1.929980637, 0.934272191, 1.0, -1.760839028, 0.79854079, // SOS section 2
						1.0, 0.0, 0.0, 1.0, 0.0, 0.0 // SOS section 3
					}
			),
			new IIRBiQuadSections<double>(       // 48000
				new double[] {
					1.300033194,  -1.117780055,  -0.182253139, 1.0, -1.822793584, 0.827911522, // SOS section 1
					1.0, -1.856326015,  0.8728975, 1.0, -1.502120521, 0.636782206, // SOS section 2
					1.0, 0.0, 0.0, 1.0, 0.0, 0.0 // SOS section 3
				}
			),
			new IIRBiQuadSections<double>(      // 24000
				new double[] {
					1.988191842, -1.675290826, -0.312901016, 1.0, -1.666753408, 0.685437487, // SOS section 1
					1.0, -1.700200784, 0.761946863, 1.0, -0.978013907, 0.404749341, // SOS section 2
					1.0, 0.0, 0.0, 1.0, 0.0, 0.0 // SOS section 3
				}
			),
			new IIRBiQuadSections<double>(      // 12000
				new double[] {
					2.281041063,  -1.84441222,  -0.436628843,  1.0, -1.407191949, 0.469824549, // SOS section 1
					1.0, -1.365960101, 0.579909022,  1.0, -0.132093928, 0.174020488, // SOS section 2
					1.0, 0.0,  0.0,  1.0, 0.0, 0.0 // SOS section 3
				}
			),
			new IIRBiQuadSections<double>(      // 88200
				new double[] {
					0.793559688, -0.68269013, -0.110869558, 1.0, -1.900748691, 0.902330011,  // SOS section 1
					1.0, -1.923626165, 0.928692654, 1.0, -1.738306427, 0.782550787, // SOS section 2
					1.0, 0.0, 0.0, 1.0, 0.0, 0.0 // SOS section 3
				}
			),
			new IIRBiQuadSections<double>(       // 44100
				new double[] {
					1.375577097, -1.169720815, -0.205856282, 1.0, -1.808185562, 0.814199449, // SOS section 1
					1.0, -1.843019619, 0.862517377, 1.0, -1.45446067, 0.611034045, // SOS section 2
					1.0, 0.0, 0.0, 1.0, 0.0, 0.0 // SOS section 3
				}
			),
			new IIRBiQuadSections<double>(      // 22050
				new double[] {
					2.054036598, -1.703004362, -0.351032235, 1.0,  -1.641136128, 0.662920743, // SOS section 1
					1.0, -1.671796257, 0.743949977, 1.0, -0.885599388, 0.372136903, // SOS section 2
					1.0, 0.0, 0.0, 1.0, 0.0, 0.0 // SOS section 3
				}
			),
			new IIRBiQuadSections<double>(      // 11025
				new double[] {
					2.240125325,  -1.764557528,  -0.475567797, 1.0,  -1.367486305, 0.439463912, // SOS section 1
					1.0, -1.305616691,  0.552452096, 1.0, -0.015397432, 0.153083236, // SOS section 2
					1.0, 0.0,  0.0, 1.0, 0.0, 0.0 // SOS section 3
				}
			),
			new IIRBiQuadSections<double>(       // 102400
				new double[] {
					0.702146145, -0.611753674, -0.090392471, 1.0, -1.914100635, 0.915282093, // SOS section 1
					1.0, -1.93445942, 0.938240382, 1.0, -1.776648611, 0.810006025, // SOS section 2
					1.0, 0.0, 0.0, 1.0, 0.0, 0.0 // SOS section 3
				}
			),
			new IIRBiQuadSections<double>(       // 51200
				new double[] {
					1.24260818,  -1.075302365,  -0.167305815, 1.0, -1.833217055, 0.837741309, // SOS section 1
					1.0, -1.865688784,  0.880322573, 1.0, -1.535498639, 0.655456142, // SOS section 2
					1.0, 0.0, 0.0, 1.0, 0.0, 0.0 // SOS section 3
				}
			),
			new IIRBiQuadSections<double>(      // 25600
				new double[] {
					1.934919599, -1.64865682, -0.286262779, 1.0, -1.685202152, 0.701810501, // SOS section 1
					1.0, -1.720160057, 0.774949067, 1.0, -1.043649355, 0.429140133, // SOS section 2
					1.0, 0.0, 0.0, 1.0, 0.0, 0.0 // SOS section 3
				}
			),
			new IIRBiQuadSections<double>(      // 12800
				new double[] {
					2.300793644,  -1.892762025,  -0.408031619, 1.0, -1.436285292, 0.492537979, // SOS section 1
					1.0, -1.408579189,  0.600133863, 1.0, -0.221142941, 0.191724846, // SOS section 2
					1.0, 0.0, 0.0, 1.0, 0.0, 0.0 // SOS section 3
				}
			),
			new IIRBiQuadSections<double>(     // 6400
				new double[] {
					1.65616446,  -1.746867752,  0.090703291, 1.0, -1.077839482, 0.242593661, // SOS section 1
					1.0, -0.783895543, 0.361870672, 1.0, 0.150035611, 0.005694393, // SOS section 2
					1.0, 0.0, 0.0, 1.0, 0.0, 0.0 // SOS section 3
				}
			),
			new IIRBiQuadSections<double>(      // 3200
				new double[] {
					0.890273163, -1.019140775,  0.128867612, 1.0, -0.676550628, 0.058851684, // SOS section 1
					1.0, 0.032864466, 0.151557374, 1.0, -0.007240178, 0.000123108, // SOS section 2
					1.0, 0.0, 0.0, 1.0, 0.0, 0.0 // SOS section 3
				}
			)
		};

		/// <summary>
		/// Retrieves filter structure of the requested acoustic weight filter.
		/// </summary>
		/// <param name="weighting">Type of acoustic weighting filter (A, B, C or D)</param>
		/// <param name="samplingFrequency">Sampling frequency for the discretized filter</param>
		/// <returns>IIR filter structure</returns>
		public static IIRBiQuadSections<double> GetFilterStructure(AcousticWeightingTypes weighting, int samplingFrequency) {
			// Array.IndexOf scans from the start using int equality, so only an exact rate
			// matches; there is no rounding to the nearest supported rate. For example, 48000
			// yields index 8, while 48001 or 8000 yields -1. The rates in the table are distinct,
			// so a match always names exactly one position, and the same index is used for
			// whichever weighting is chosen below.
			int idx = Array.IndexOf(acousticWeightingFrequencies, samplingFrequency);

			// A negative index means the rate is absent from the table. This check comes before
			// the weighting is looked at, so an unsupported rate is reported the same way for
			// every weighting. It also keeps -1 from ever reaching an array access. The message
			// names only the rate, because the weighting has not been considered yet.
			if (idx < 0)
				throw new NotImplementedException("Acoustic weighting filter for sampling frequency " + samplingFrequency + " not implemented");

			// The weighting only chooses which of the four arrays to read. The index found above
			// is reused unchanged, which is why every weighting array must keep the rate table's
			// order position for position.
			switch (weighting) {
				// Trace for A at 44100: the rate sits at position 12 of the rate table, and the A
				// array has 21 entries, so the guard below passes and AWeightingFilters[12] is
				// returned.
				case AcousticWeightingTypes.A:
					// Guards against a weighting array that is shorter than the rate table.
					// Without it, that case would raise an IndexOutOfRangeException; with it, the
					// caller gets a NotImplementedException that names both the weighting and the
					// rate. With the current tables every array holds 21 entries, the same as the
					// rate table, so this throws only if a rate is appended without a matching A
					// filter.
					if (AWeightingFilters.Length <= idx)
						throw new NotImplementedException("Weighting type " + weighting + " for sampling frequency " + samplingFrequency + " not implemented");

					// Returns the stored instance itself rather than a new one, so every call with
					// the same weighting and rate yields the same object reference. Every A entry
					// passes 18 values, read as three groups of six, and the fourth value in each
					// group is 1.0. For most rates, the second and third groups start with 1, -2,
					// 1.
					return AWeightingFilters[idx];
				// B filters also pass 18 values per rate, in three groups of six. The B entry at
				// index 6 carries no rate label, so only its position ties it to 4096.
				case AcousticWeightingTypes.B:
					// This is the same length guard as for A, applied to the B array. Each
					// weighting is checked against its own array, so a rate appended with an A
					// filter but no B filter fails only when B is requested.
					if (BWeightingFilters.Length <= idx)
						throw new NotImplementedException("Weighting type " + weighting + " for sampling frequency " + samplingFrequency + " not implemented");

					// Returns the shared B instance stored at the rate's index, unchanged, so the
					// caller receives the same reference on every call.
					return BWeightingFilters[idx];
				// C entries differ in size from the other weightings. Each passes 12 values, two
				// groups of six, so the filter returned here has one group fewer than the A, B and
				// D filters for the same rate. The first C entry ends its array with a trailing
				// comma, which C# accepts in an array initializer, so it still holds exactly 12
				// values.
				case AcousticWeightingTypes.C:
					// This is the same length guard applied to the C array. It throws only if the
					// C array has fewer entries than the rate table has positions up to idx, which
					// the current 21 entries never cause.
					if (CWeightingFilters.Length <= idx)
						throw new NotImplementedException("Weighting type " + weighting + " for sampling frequency " + samplingFrequency + " not implemented");

					// Trace for C at 44100: idx is 12, which is below the C array's length of 21,
					// so CWeightingFilters[12] is returned. That filter holds two groups, and its
					// first group begins with 0.542214382.
					return CWeightingFilters[idx];
				// Most D entries end with the group 1, 0, 0, 1, 0, 0; as a second-order section
				// with those values, it passes its input through unchanged, so those filters act
				// as two working sections. At 32768, 16384, 8192 and 4096, the last group instead
				// has a nonzero fifth value. Some D groups start with -1, 1, 0 rather than 1, -1,
				// 0.
				case AcousticWeightingTypes.D:
					// This is the same length guard applied to the D array. As with the others, it
					// turns a too-short array into a NotImplementedException that names both the
					// weighting and the rate.
					if (DWeightingFilters.Length <= idx)
						throw new NotImplementedException("Weighting type " + weighting + " for sampling frequency " + samplingFrequency + " not implemented");

					// Returns the shared D instance at the rate's index. Trace for D at 48000: idx
					// 8 passes the guard, and the returned filter's first group begins with
					// 1.300033194.
					return DWeightingFilters[idx];
				// Reached for any weighting value other than A, B, C or D, for instance an integer
				// cast to AcousticWeightingTypes that matches none of the four. The rate has
				// already passed validation at this point, so the message names only the
				// weighting.
				default:
					// Every array element above is built with new, and this branch throws instead
					// of returning, so the method either returns a filter instance or raises
					// NotImplementedException. Callers never receive null from it.
					throw new NotImplementedException("Weighting type " + weighting + " not implemented");
			}
		}
	}
}
