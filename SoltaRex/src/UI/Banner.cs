/*
 * Shows one full-screen big message at a time: a short note, a long note split into pages, a
 * workout-finished banner or a per-second countdown, with a coach head sprite beside note-style
 * messages. Each Show method hides and cancels whatever is up, builds a new BigMessage, swaps in a
 * fresh cancellation source and starts a background task that hides the message after its delay
 * and may run a callback. Every show returns a new handle from a shared counter, and Cancel acts
 * only on the latest one. Draw must be called every frame: it draws the message and starts any
 * pending next page of a long note.
 */
using GTA;
using GTA.UI;
using LemonUI.Scaleform;
using System;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

#pragma warning disable 1591

namespace SoltaRex.UI
{
    public static class Banner
    {
        /// <summary>
        /// False until some message has been created.
        /// </summary>
        public static bool IsVisible => _bigMessage != null && _bigMessage.Visible;

        /// <summary>
        /// Milliseconds the finish banner stays up before its task hides it.
        /// </summary>
        public static int FINISH_BANNER_DURATION = 8000;

        private static readonly int MAX_CHARACTERS_IN_BANNER = 99;
        private static BigMessage _bigMessage;

        /// <summary>
        /// Portrait drawn beside note-style messages; SetRandomCoach replaces it.
        /// </summary>
        private static Sprite _coachHead = new Sprite("heisthud", "hc_n_pai", new SizeF(128, 128), new PointF(1024, 288));

        /// <summary>
        /// The running task lambda reads _token, so it must be reassigned together with the source
        /// before each new task starts.
        /// </summary>
        private static CancellationTokenSource _tokenSource = new CancellationTokenSource();
        private static CancellationToken _token = _tokenSource.Token;
        private static Task _task;
        /// <summary>
        /// Each show method increments this and returns it, and Cancel compares against it, so a
        /// stale handle cannot hide a newer message.
        /// </summary>
        private static long _handle = 0;

        /// <summary>
        /// Set by the timeout of a paged note and consumed by Draw; null means no page is waiting.
        /// </summary>
        private static string _pendingNoteText;
        private static long _pendingNoteDuration;

        private static string[] CoachHeadNames = new string[]
        {
            "hc_franklin",
            "hc_n_che",
            "hc_n_chr",
            "hc_n_dar",
            "hc_n_edd",
            "hc_n_gus",
            "hc_n_kar",
            "hc_n_nor",
            "hc_n_pai",
            "hc_n_ric",
            "hc_n_tal"
        };

        /// <returns>Handle</returns>
        public static long ShowNote(string text, long duration, bool continuation = false)
        {
            // Cancel pending continuation
            _pendingNoteText = null;
            _pendingNoteDuration = 0;

            // Cancelling the previous source ends its pending delay early, so the old task cannot
            // hide this new message or queue a stale continuation.
            if (_task != null)
            {
                _bigMessage.Visible = false;
                _tokenSource.Cancel();
                _task = null;
            }
            // Normal
            Action timeOutFunction = null;
            long newDuration = duration;
            // Short first pages go in the big title. For example, a 25-character note becomes a
            // title, while a 60-character note or any continuation page goes in the smaller
            // subtitle line under an empty title.
            if (text.Length < 30 && !continuation)
            {
                _bigMessage = new BigMessage(text);
            }
            // Text fits into four lines
            else if (text.Length < MAX_CHARACTERS_IN_BANNER)
            {
                _bigMessage = new BigMessage("", text);
            }
            else
            {
                // Text does not fit into four lines, might need multiple screens
                string subText = Utils.LineCrop(text, MAX_CHARACTERS_IN_BANNER);
                _bigMessage = new BigMessage("", subText);
                // This page's display time comes only from its own length and replaces the
                // caller's duration, which is still kept to work out the remainder.
                newDuration = Workouts.Workout.MESSAGE_DURATION_PER_CHARACTER_MS * subText.Length;
                timeOutFunction = () =>
                {
                    // The remaining text and time are stored rather than shown at once, because
                    // ShowNote runs from a background task and Draw picks them up on the next
                    // frame. The time is stored first, since Draw starts on the text.
                    // Later pages get what is left of the total duration but never less than 5000
                    // ms. For example, 12000 ms total with 9000 ms used leaves 5000 ms.
                    _pendingNoteDuration = Math.Max(duration - newDuration, 5000);
                    _pendingNoteText = text.Substring(subText.Length, text.Length - subText.Length);
                };
            }
            _bigMessage.Visible = true;

            // A cancelled source cannot be reset, so each message gets a new one.
            _tokenSource = new CancellationTokenSource();
            _token = _tokenSource.Token;

            _task = HideAndCallAfterDuration(newDuration, timeOutFunction);

            _handle++;
            return _handle;
        }

        public static long ShowFinishWorkout()
        {
            if (_task != null)
            {
                // Cancel existing message displayed
                _bigMessage.Visible = false;
                _tokenSource.Cancel();
                _task = null;
            }
            _bigMessage = new BigMessage(Utils.Format(Properties.Strings.WorkoutFinished));
            // A type other than Customizable also keeps Draw from adding the coach head.
            _bigMessage.Type = MessageType.MissionPassedOldGen;
            _bigMessage.Visible = true;

            _tokenSource = new CancellationTokenSource();
            _token = _tokenSource.Token;
            // No callback is passed, so the finish banner just hides after FINISH_BANNER_DURATION.
            _task = HideAndCallAfterDuration(FINISH_BANNER_DURATION);

            _handle++;
            return _handle;
        }

        public static long ShowCountDown(byte count, string text, Action timeOutFunction)
        {
            if (_task != null)
            {
                // Cancel existing message displayed
                _bigMessage.Visible = false;
                _tokenSource.Cancel();
                _task = null;
            }
            _bigMessage = new BigMessage("", text);
            _bigMessage.Visible = true;

            _tokenSource = new CancellationTokenSource();
            _token = _tokenSource.Token;
            _task = Task.Run(async () =>
            {
                // Counts down one second per step: a count of 3 shows 3, 2 and 1 for a second
                // each, and a count of 0 skips the loop and fires at once.
                for (int i = count; i > 0 && !_token.IsCancellationRequested; i--)
                {
                    _bigMessage.Title = $"{i}";
                    await Task.Delay(1000, _token);
                }
                if (!_token.IsCancellationRequested)
                {
                    _bigMessage.Visible = false;
                    // Runs on the background task thread, not from Draw.
                    timeOutFunction();
                }
            });

            _handle++;
            return _handle;
        }

        private static Task HideAndCallAfterDuration(long duration, Action timeOutFunction = null)
        {
            return Task.Run(async () =>
            {
                await Task.Delay((int)duration, _token);
                // This check stops a cancelled message from being hidden or continued after the
                // wait.
                if (!_token.IsCancellationRequested)
                {
                    _bigMessage.Visible = false;
                    if (timeOutFunction != null)
                        timeOutFunction();
                }
            });
        }

        /// <param name="handle">A numeric value that denotes a banner message</param>
        public static void Cancel(long handle)
        {
            if (_bigMessage == null) return;
            // Only the latest handle counts, so an older handle cannot cancel a message shown
            // after it.
            if (handle == _handle)
            {
                _bigMessage.Visible = false;
                _tokenSource.Cancel();
                _task = null;
            }
        }

        public static void SetRandomCoach()
        {
            Random rnd = new Random();
            // Picks uniformly over all eleven names, because the upper bound of Next is exclusive.
            int randomCoachIdx = rnd.Next(0, CoachHeadNames.Length);
            _coachHead = new Sprite("heisthud", CoachHeadNames[randomCoachIdx], new SizeF(128, 128), new PointF(1024,  288));
        }

        public static void Draw()
        {
            // Display continuation
            if (_pendingNoteText != null)
                ShowNote(_pendingNoteText, _pendingNoteDuration, true);

            if (_bigMessage == null) return;
            _bigMessage.Draw();
            // Note-style messages get the coach head, and the finish banner's type excludes it.
            if (_bigMessage.Visible && _bigMessage.Type == MessageType.Customizable)
                _coachHead.Draw();
        }
    }
}
