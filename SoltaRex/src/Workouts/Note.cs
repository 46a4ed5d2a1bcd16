/*
 * Holds a workout note's text, when it starts showing and for how long.
 */
namespace SoltaRex.Workouts
{
    public class Note
    {
        public string Text;
        public long StartDisplayTime;
        public int Duration;
        public bool Displayed;
    }
}
