// Stand-in for LemonUI (SHVDN3 flavour): the pool that processes menus each frame, and the screen ratio.
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace LemonUI
{
    /// <summary>Something the pool shows and processes every frame.</summary>
    public interface IProcessable
    {
        /// <summary>Whether it is shown and processed.</summary>
        bool Visible { get; set; }

        /// <summary>Reads its input and draws it.</summary>
        void Process();
    }

    /// <summary>The processables of a script.</summary>
    public class ObjectPool : IEnumerable<IProcessable>
    {
        private readonly List<IProcessable> objects = new List<IProcessable>();

        /// <summary>True when any processable is visible.</summary>
        public bool AreAnyVisible => objects.Any(o => o.Visible);

        /// <summary>Adds a processable.</summary>
        public void Add(IProcessable obj) => objects.Add(obj);

        /// <summary>Hides every processable.</summary>
        public void HideAll() => objects.ForEach(o => o.Visible = false);

        /// <summary>Processes each visible processable once, including one that another shows during this call.</summary>
        public void Process()
        {
            List<IProcessable> done = new List<IProcessable>();
            IProcessable next;
            while ((next = objects.FirstOrDefault(o => o.Visible && !done.Contains(o))) != null)
            {
                done.Add(next);
                next.Process();
            }
        }

        public IEnumerator<IProcessable> GetEnumerator() => objects.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>Screen facts.</summary>
    public static class Screen
    {
        /// <summary>Width over height of the game resolution.</summary>
        public static float AspectRatio => (float)GTA.UI.Screen.Resolution.Width / GTA.UI.Screen.Resolution.Height;
    }
}
