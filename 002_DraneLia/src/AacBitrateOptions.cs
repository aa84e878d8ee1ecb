/*
 * Maps AAC object-type and transport indexes to display names and back, and holds the allowed
 * bitrate range for one object type and channel count. The static helpers match names without
 * regard to case and fall back to fixed values for unknown input. An instance starts with a 0 - 0
 * range, and SetByIndex must run to fill nMin and nMax before GetRangeText, IsValid, GetMin and
 * GetMax give useful results.
 */
namespace DraneLia
{
    using System;

    public class AacBitrateOptions
    {
        /// <summary>
        /// Array positions line up with the AAC_OBJ_TYPE values, so index 5 names the PS type as
        /// "HE-AAC v2"; GetFormatByIndex and FormatStringToIndex both depend on that order.
        /// </summary>
        static private String[] formatName = { "AAC", "AAC-LTP", "HE-AAC", "AAC+EC", "AAC-LTP+EC", "HE-AAC v2", "AAC (MPEG2)", "HE-AAC (MPEG2)" };

        public enum AAC_OBJ_TYPE
        {
            AUD_OBJ_TYP_LC = 0,          /* Low Complexity */
            AUD_OBJ_TYP_LTP = 1,          /* Long Term Predictor */
            AUD_OBJ_TYP_HEAAC = 2,          /* High Efficiency aac */
            AUD_OBJ_TYP_ER_LC = 3,          /* Low Complexity with reordering */
            AUD_OBJ_TYP_ER_LTP = 4,          /* Long Term Predictor with reordering */
            AUD_OBJ_TYP_PS = 5,          /* Parametric StereoExtension */
            AUD_OBJ_TYP_MP2_LC = 6,          /* MPEG-2 Low Complexity */
            AUD_OBJ_TYP_MP2_SBR = 7,          /* High Efficiency aac */
        }

        static public string GetFormatByIndex(UInt32 nFmtIndex)
        {
            // Any index at or past the array length, such as 8, yields "?" instead of throwing.
            if(nFmtIndex >= formatName.Length)
            {
                return "?";
            }

            return formatName[nFmtIndex];
        }

        static public int FormatStringToIndex(string fmt)
        {
            // Both sides are upper-cased, so "he-aac" finds index 2; a null argument throws at
            // this call.
            fmt = fmt.ToUpper();

            for (int i = 0; i < formatName.Length; i++)
            {
                if(formatName[i].ToUpper() == fmt)
                {
                    return i;
                }
            }

            // A name that matches nothing falls back to 0, the LC type, so callers cannot tell a
            // miss from a real "AAC" match.
            return (int) AAC_OBJ_TYPE.AUD_OBJ_TYP_LC;
        }

        static public string GetTransportByIndex(UInt32 nTransport)
        {
            // Only 0, 2, 3 and 5 have names; 1, 4 and anything above 5 read as "?".
            switch(nTransport)
            {
                case 0 /*TRANS_FMT_RAW*/        : return "RAW";
                case 2                          : return "ADIF";
                case 3 /*TRANS_FMT_ADTS*/       : return "ADTS";
                case 5 /*TRANS_FMT_ADTS_CRC*/   : return "ADTS CRC";		/*  Transport Format ADTS with CRC */
            }

            return "?";
        }

        static public int TransportStringToIndex(string trans)
        {
            trans = trans.ToUpper();

            switch ( trans )
            {
                case "RAW"      : return 0/*TRANS_FMT_RAW*/;
                case "ADIF"     : return 2;
                case "ADTS"     : return 3/*TRANS_FMT_ADTS*/;
                case "ADTS CRC" : return 5/*TRANS_FMT_ADTS_CRC*/;
            }

            // Unrecognised text, including "?" from GetTransportByIndex, maps to 2 (ADIF), so an
            // unnamed index such as 4 comes back as 2 after a round trip.
            return 2;
        }

        /// <summary>
        /// Both bounds stay 0 until SetByIndex runs, so a fresh instance accepts only a bitrate of
        /// 0.
        /// </summary>
        private UInt32 nMin, nMax;
        private void Set(UInt32 min, UInt32 max)
        {
            nMin = min;
            nMax = max;
        }

        public void SetByIndex(UInt32 nFmtIndex, UInt32 nChan)
        {
            // Only a channel count of exactly 1 picks the mono table; 0 or any count above 1 uses
            // the stereo table.
            if (nChan == 1)
            {
                //mono
                switch ((AAC_OBJ_TYPE)nFmtIndex)
                {
                    case AAC_OBJ_TYPE.AUD_OBJ_TYP_LC:
                        Set(24, 160);
                        break;
                    case AAC_OBJ_TYPE.AUD_OBJ_TYP_HEAAC:
                        Set(14, 56);
                        break;
                    case AAC_OBJ_TYPE.AUD_OBJ_TYP_ER_LC:
                        Set(24, 160);
                        break;
                    case AAC_OBJ_TYPE.AUD_OBJ_TYP_PS:
                        Set(14, 56);
                        break;
                    case AAC_OBJ_TYPE.AUD_OBJ_TYP_MP2_LC:
                        Set(24, 160);
                        break;
                    case AAC_OBJ_TYPE.AUD_OBJ_TYP_MP2_SBR:
                        Set(14, 56);
                        break;
                    // The LTP and ER_LTP types, and any index above 7 cast into the enum, land
                    // here with a 0 - 0 range.
                    default:
                        Set(0, 0);
                        break;
                }
            }
            else
            {
                //stereo
                switch ((AAC_OBJ_TYPE)nFmtIndex)
                {
                    case AAC_OBJ_TYPE.AUD_OBJ_TYP_LC:
                        Set(32, 320);
                        break;
                    case AAC_OBJ_TYPE.AUD_OBJ_TYP_HEAAC:
                        Set(24, 96);
                        break;
                    case AAC_OBJ_TYPE.AUD_OBJ_TYP_ER_LC:
                        Set(32, 320);
                        break;
                    case AAC_OBJ_TYPE.AUD_OBJ_TYP_PS:
                        // PS keeps the mono range 14 - 56 for stereo, while HE-AAC and MPEG-2 SBR
                        // widen to 24 - 96.
                        Set(14, 56);
                        break;
                    case AAC_OBJ_TYPE.AUD_OBJ_TYP_MP2_LC:
                        Set(32, 320);
                        break;
                    case AAC_OBJ_TYPE.AUD_OBJ_TYP_MP2_SBR:
                        Set(24, 96);
                        break;
                    default:
                        Set(0, 0);
                        break;
                }
            }
        }

        public string GetRangeText()
        {
            // Example: after SetByIndex(2, 2) this returns "24 - 96".
            return string.Format("{0} - {1}", nMin, nMax);
        }

        public bool IsValid(UInt32 nBitrate)
        {
            // Both bounds are inclusive: with 24 - 96, 24 and 96 pass and 97 fails.
            return (nBitrate >= nMin) && (nBitrate <= nMax);
        }

        public UInt32 GetMin()
        {
            return nMin;
        }
        public UInt32 GetMax()
        {
            return nMax;
        }
    }
}
