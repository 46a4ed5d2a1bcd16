/*
 * Looks up per-surface values for a game material hash: friction and traction from one table, and
 * a RoadFeel from a second, with fixed fallbacks for hashes absent from either. Traction is also
 * lowered according to the game's current weather on every call, so the same material can give
 * different values from moment to moment. The two tables do not list the same hashes, so a
 * material can have its own physical values yet fall back to smooth feel, or the reverse.
 */
using System.Collections.Generic;
using Ble.Devices.Services;

namespace SoltaRex
{
    /// <summary>Mapping of GTA's material properties to float friction values</summary>
    internal class Material
    {
        /// <summary>
        /// Returned for any hash not in materialFrictionArray; friction gets no weather adjustment.
        /// </summary>
        private const float DEFAULT_MATERIAL_FRICTION = 0.008f;
        /// <summary>
        /// Fallback traction before the weather penalty, so an unlisted material in rain yields 0.8
        /// - 0.2 = 0.6.
        /// </summary>
        private const float DEFAULT_MATERIAL_TRACTION = 0.8f;

        public static float GetMaterialFriction(GTA.MaterialHash materialHash)
        {
            float friction = DEFAULT_MATERIAL_FRICTION;

            // A missing key keeps the default instead of reaching the indexer, which would throw.
            if (materialFrictionArray.ContainsKey(materialHash))
            {
                friction = materialFrictionArray[materialHash].Friction;
            }

            return friction;
        }

        /// <summary>
        /// Starts from the table or default traction, then subtracts a weather penalty.
        /// </summary>
        public static float GetMaterialTraction(GTA.MaterialHash materialHash)
        {
            float traction = DEFAULT_MATERIAL_TRACTION;

            if (materialFrictionArray.ContainsKey(materialHash))
            {
                traction = materialFrictionArray[materialHash].Traction;
            }

            // Weather is read from the game on each call; rain and thunderstorm take off 0.2, snow
            // and blizzard take off 0.4, and any other weather leaves the table value.
            if (GTA.World.Weather == GTA.Weather.Raining || GTA.World.Weather == GTA.Weather.ThunderStorm)
            {
                // Only values of 0.3 or more are reduced, so no reduced result falls below 0.1:
                // 0.9 becomes 0.7 and 0.3 becomes 0.1, while 0.2 is left at 0.2.
                if (traction >= 0.3f)
                    traction -= 0.2f;
            }
            else if (GTA.World.Weather == GTA.Weather.Snowing || GTA.World.Weather == GTA.Weather.Blizzard)
            {
                // Snow needs at least 0.5 before reducing: 0.9 becomes 0.5 and 0.5 becomes 0.1,
                // but 0.45 is kept, so in snow a 0.45 surface ends with more traction than a 0.5
                // one.
                if (traction >= 0.5)
                    traction -= 0.4f;
            }
            return traction;
        }

        /// <summary>
        /// Returns the table entry for the hash, or RoadFeel.smooth when the hash is not listed in
        /// materialFeelArray.
        /// </summary>
        public static RoadFeel getMaterialFeelIndex(GTA.MaterialHash materialHash)
        {
            RoadFeel feelIndex = RoadFeel.smooth;
            // Same guarded lookup as above, so unknown hashes fall back rather than throw.
            if (materialFeelArray.ContainsKey(materialHash))
            {
                feelIndex = materialFeelArray[materialHash];
            }
            return feelIndex;
        }

        /// <summary>
        /// Pairs the two values so one table lookup serves both GetMaterialFriction and
        /// GetMaterialTraction. Both static tables are built with collection initializers, which
        /// call Add, so a repeated hash would throw while the class is initialised; the unchecked
        /// casts let negative int constants convert to the enum without a compile-time overflow
        /// error.
        /// </summary>
        private struct MaterialParams
        {
            /// <summary>
            /// Per-surface friction; the listed values range from 0.001 to 0.02 and are returned
            /// unchanged.
            /// </summary>
            public float Friction;
            /// <summary>
            /// Per-surface traction before the weather penalty; listed values lie between 0.1 and
            /// 0.9.
            /// </summary>
            public float Traction;
            /// <summary>
            /// f is friction and t is traction, in the order the table entries pass them.
            /// </summary>
            public MaterialParams(float f, float t)
            {
                Friction = f;
                Traction = t;
            }
        }

        // Dictionary of GTA Materials, and a friction float.
        private static Dictionary<GTA.MaterialHash, MaterialParams> materialFrictionArray = new Dictionary<GTA.MaterialHash, MaterialParams>()
        {
            { (GTA.MaterialHash)1187676648, new MaterialParams(0.002f        , 0.9f) }, // Asphalt
            { (GTA.MaterialHash)359120722 , new MaterialParams(0.006f        , 0.9f) }, // CarMetal
            { unchecked((GTA.MaterialHash)(-1084640111)), new MaterialParams(0.004f     , 0.8f) }, // Concrete
            { (GTA.MaterialHash)282940568 , new MaterialParams(0.004f        , 0.9f) }, // CreakingBoardDynamic
            { unchecked((GTA.MaterialHash)(-1301352528)), new MaterialParams(0.003f     , 0.85f) }, // Dirt
            { (GTA.MaterialHash)1886546517, new MaterialParams(0.006f        , 0.9f) }, // GenMetal
            { unchecked((GTA.MaterialHash)(-840216541)), new MaterialParams(0.01f       , 0.9f) }, // Glass
            { unchecked((GTA.MaterialHash)(-124769592)), new MaterialParams(0.01f       , 0.7f) }, // GlassWindowPolarised
            { (GTA.MaterialHash)765206029 , new MaterialParams(0.01f         , 0.9f) }, // GlassWindowStatic
            { (GTA.MaterialHash)576169331 , new MaterialParams(0.008f        , 0.8f) }, // Grass
            { (GTA.MaterialHash)1907048430, new MaterialParams(0.006f        , 0.7f) }, // GravelLarge
            { (GTA.MaterialHash)592446772 , new MaterialParams(0.005f        , 0.9f) }, // GravelSmallHard
            { (GTA.MaterialHash)1913209870, new MaterialParams(0.008f        , 0.7f) }, // Gun
            { unchecked((GTA.MaterialHash)(-1595148316)), new MaterialParams(0.02f      , 0.4f) }, // Ice
            { (GTA.MaterialHash)510490462 , new MaterialParams(0.012f        , 0.5f) }, // MetalBulletProof
            { unchecked((GTA.MaterialHash)(-1907520769)), new MaterialParams(0.009f     , 0.5f) }, // MetalSolid
            { unchecked((GTA.MaterialHash)(-786060715)), new MaterialParams(0.001f      , 0.1f) }, // Mud
            { unchecked((GTA.MaterialHash)(-1931024423)), new MaterialParams(0.001f     , 0.2f) }, // MudDeep
            { (GTA.MaterialHash)951832588 , new MaterialParams(0.01f         , 0.65f) }, // Paper
            { (GTA.MaterialHash)2128369009, new MaterialParams(0.012f        , 0.6f) }, // PaperBag
            { unchecked((GTA.MaterialHash)(-356706482)), new MaterialParams(0.015f      , 0.45f) }, // PaperBox
            { (GTA.MaterialHash)1925605558, new MaterialParams(0.02f         , 0.45f) }, // PavementDryLoose
            { unchecked((GTA.MaterialHash)(-1885547121)), new MaterialParams(0.01f      , 0.5f) }, // PlasticGlad
            { unchecked((GTA.MaterialHash)(-1942898710)), new MaterialParams(0.012f      , 0.3f) }, // PlasticHollow
            { (GTA.MaterialHash)312396330 , new MaterialParams(0.014f        , 0.3f) }, // PlasticHolowGlad
            { (GTA.MaterialHash)1635937914, new MaterialParams(0.02f         , 0.2f) }, // RubberCar
            { unchecked((GTA.MaterialHash)(-700658213)), new MaterialParams(0.01f       , 0.5f) }, // Sand
            { (GTA.MaterialHash)1144315879, new MaterialParams(0.008f        , 0.6f) }, // SandBed
            { (GTA.MaterialHash)560985072 , new MaterialParams(0.01f         , 0.4f) }, // SandWetDeep
            { unchecked((GTA.MaterialHash)(-461750719)), new MaterialParams(0.012f      , 0.4f) }, // SandWetDeepAlt
            { (GTA.MaterialHash)1333033863, new MaterialParams(0.01f         , 0.4f) }, // SandWetShallow
            { unchecked((GTA.MaterialHash)(-1286696947)), new MaterialParams(0.009f     , 0.5f) }, // SandWetShallowAlt
            { unchecked((GTA.MaterialHash)(-754997699)), new MaterialParams(0.005f      , 0.9f) }, // TarmacPainted
            { (GTA.MaterialHash)2015599386, new MaterialParams(0.002f        , 0.9f) }, // Trash
            { unchecked((GTA.MaterialHash)(-1147361576)), new MaterialParams(0.008f     , 0.9f) }, // WoodSolidSmallDynamicBreak
            { unchecked((GTA.MaterialHash)(-2088174996)), new MaterialParams(0.001f     , 0.8f) }, // Tile
        };

        /// <summary>Resistance provided by various materials to simulate speed loss due to surface characteristics</summary>
        private static Dictionary<GTA.MaterialHash, RoadFeel> materialFeelArray = new Dictionary<GTA.MaterialHash, RoadFeel>()
        {
            { (GTA.MaterialHash)1187676648, RoadFeel.hazard }, //Asphalt
            { (GTA.MaterialHash)359120722, RoadFeel.hazard }, //CarMetal
            { unchecked((GTA.MaterialHash)(-1084640111)), RoadFeel.hazard }, //Concrete
            { (GTA.MaterialHash)1886546517, RoadFeel.hazard_7 }, //GenMetal
            { unchecked((GTA.MaterialHash)(-840216541)), RoadFeel.hazard_3 }, //Glass
            { unchecked((GTA.MaterialHash)(-124769592)), RoadFeel.hazard_3 }, //GlassWindowPolarised
            { (GTA.MaterialHash)765206029, RoadFeel.hazard_3 }, //GlassWindowStatic
            { (GTA.MaterialHash)576169331, RoadFeel.hazard_4 }, //Grass
            { (GTA.MaterialHash)1907048430, RoadFeel.hazard_5 }, //GravelLarge
            { (GTA.MaterialHash)592446772, RoadFeel.hazard_5 }, //GravelSmallHard
            { (GTA.MaterialHash)1913209870, RoadFeel.hazard_3 }, //Gun
            { unchecked((GTA.MaterialHash)(-1595148316)), RoadFeel.hazard_8 },  //Ice
            { (GTA.MaterialHash)510490462, RoadFeel.hazard_6 }, //MetalBulletProof
            { unchecked((GTA.MaterialHash)(-1907520769)), RoadFeel.hazard_7 }, //MetalSolid
            { (GTA.MaterialHash)509508168, RoadFeel.hazard_8 }, //Sintel
            { (GTA.MaterialHash)909950165, RoadFeel.hazard_6 }, //MetalHollowSmall
            { (GTA.MaterialHash)1288448767, RoadFeel.hazard_6 }, //MetalSolidSmall
            { unchecked((GTA.MaterialHash)(-786060715)), RoadFeel.hazard_8 }, //Mud
            { unchecked((GTA.MaterialHash)(-1931024423)), RoadFeel.hazard_8 }, //MudDeep
            { (GTA.MaterialHash)951832588, RoadFeel.hazard_7 }, //Paper
            { (GTA.MaterialHash)2128369009, RoadFeel.hazard_7 }, //PaperBag
            { unchecked((GTA.MaterialHash)(-356706482)), RoadFeel.hazard_7 }, //PaperBox
            { (GTA.MaterialHash)1925605558, RoadFeel.hazard_3 }, //PavementDry +Loose
            { unchecked((GTA.MaterialHash)(-1885547121)), RoadFeel.hazard_6 }, //PlasticGlad
            { unchecked((GTA.MaterialHash)(-1942898710)), RoadFeel.hazard_6 }, //PlasticHollow
            { (GTA.MaterialHash)312396330, RoadFeel.hazard_6 }, //PlasticHolowGlad
            { (GTA.MaterialHash)1635937914, RoadFeel.hazard_8 }, //RubberCar
            { unchecked((GTA.MaterialHash)(-700658213)), RoadFeel.hazard_6 }, //Sand
            { (GTA.MaterialHash)1144315879, RoadFeel.hazard_5 }, //SandBed
            { (GTA.MaterialHash)560985072, RoadFeel.hazard_5 }, //SandWetDeep
            { unchecked((GTA.MaterialHash)(-461750719)), RoadFeel.hazard_6 }, //SandWetDeepAlt
            { (GTA.MaterialHash)1333033863, RoadFeel.hazard_6 }, //SandWetShallow
            { unchecked((GTA.MaterialHash)(-1286696947)), RoadFeel.hazard_6 }, //SandWetShallowAlt
            { unchecked((GTA.MaterialHash)(-754997699)), RoadFeel.hazard_2 }, //TarmacPainted
            { (GTA.MaterialHash)2015599386, RoadFeel.hazard }, //Trash
            { unchecked((GTA.MaterialHash)(-1147361576)), RoadFeel.hazard_5 }, //WoodSolidSmallDynamicBreak
            { unchecked((GTA.MaterialHash)(-2088174996)), RoadFeel.hazard_9 }, //Tile

            // Fictious materials
            { (GTA.MaterialHash)1176309403, RoadFeel.hazard_9 },  //Snow
            { unchecked((GTA.MaterialHash)(-399872228)), RoadFeel.hazard_9 },  //BushLeaves
            { (GTA.MaterialHash)555004797, RoadFeel.hazard_9 },  //ThinIce
            { (GTA.MaterialHash)815762359, RoadFeel.hazard_9 },  //GrassScorched
            { (GTA.MaterialHash)126470059, RoadFeel.hazard_9 },  //Gravel
            { unchecked((GTA.MaterialHash)(-749452322)), RoadFeel.hazard_9 },  //DryGrassLeaves
            { unchecked((GTA.MaterialHash)(-1742843392)), RoadFeel.hazard_9 }, // DirtTrackLoose
            { unchecked((GTA.MaterialHash)(-2140087047)), RoadFeel.hazard_9 }, // GlassShootThrough
            { (GTA.MaterialHash)(722686013), RoadFeel.hazard_9 }, // Ryegrass Gravel
        };
    }
}
