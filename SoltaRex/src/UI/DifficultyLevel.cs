/*
 * Wraps a difficulty percentage that is clamped to 0 to 100 and shown as "N%". The configured
 * disabled value is the exception: it passes through unchanged and is shown as the localized
 * disabled text.
 */
using SoltaRex.Properties;
using System;

namespace SoltaRex.UI
{
    class DifficultyLevel
    {
        public byte level;
        public DifficultyLevel(byte lvl)
        {            
            if (lvl != Config.TRAINER_CONTROL_DISABLED_DIFFICULTY)
            {
                // For example, 150 becomes 100. Max with 0 never changes a byte.
                lvl = Math.Min(lvl, (byte)100);
                lvl = Math.Max(lvl, (byte)0);
            }

            level = lvl;
        }

        public override string ToString()
        {
            if (level != Config.TRAINER_CONTROL_DISABLED_DIFFICULTY)
            {
                return level.ToString() + "%";            
            }
            else
            {
                return Utils.Format(Strings.Disabled);
            }
        }

    }
}
