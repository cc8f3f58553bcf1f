/*
 * Tracks which keys are held down on one control by recording its KeyDown and KeyUp events in a
 * 256-slot table. Callers poll KeyStatus instead of handling the events themselves.
 */
using System;
using System.Windows.Forms;

namespace NorveRo
{
    public class KeybManager : IDisposable
    {
        private Control target;
        /// <summary>
        /// One slot per key code, 0 to 255, indexed directly by KeyCode.
        /// </summary>
        private bool[] keyboardStatus = new bool[256];
        /// <summary>
        /// The delegates are kept so that Dispose can detach the same instances it attached.
        /// </summary>
        private KeyEventHandler downHandler;
        private KeyEventHandler upHandler;

        public KeybManager(Control Target)
        {
            if (Target == null)
                throw new Exception("El control objetivo no puede ser nulo.");

            this.target = Target;

            this.upHandler = new KeyEventHandler(target_KeyUp);
            this.downHandler = new KeyEventHandler(target_KeyDown);

            this.target.KeyDown += this.downHandler;
            this.target.KeyUp += this.upHandler;
        }

        void target_KeyDown(object sender, KeyEventArgs e)
        {
            this.keyboardStatus[(int)e.KeyCode] = true;
        }

        void target_KeyUp(object sender, KeyEventArgs e)
        {
            this.keyboardStatus[(int)e.KeyCode] = false;
        }

        /// <summary>
        /// Key indexes the table directly, so a value with modifier flags set falls outside the 256
        /// slots. A key is false until its first KeyDown arrives.
        /// </summary>
        public bool KeyStatus(Keys Key)
        {
            return this.keyboardStatus[(int)Key];
        }

        #region IDisposable Members

        public void Dispose()
        {
            if (this.target != null)
            {
                this.target.KeyDown -= this.downHandler;
                this.target.KeyUp -= this.upHandler;
                // With the target set to null, later Dispose calls do nothing.
                this.target = null;
            }
        }

        #endregion
    }
}
