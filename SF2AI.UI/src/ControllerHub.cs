using SF2AI.Core.Input;

namespace SF2AI.UI
{
    /// <summary>
    /// The one place that owns the input bindings, so the keyboard and gamepads
    /// configured in Settings are what the game actually uses.
    /// </summary>
    public static class ControllerHub
    {
        static InputBindingService _service;

        public static InputBindingService Service
        {
            // Created lazily on first read, so Created stays false until something asks for the
            // service.
            get => _service ?? (_service = new InputBindingService(null, true));
            set
            {
                // A replaced service is disposed. Reassigning the same instance keeps it alive.
                if (_service != null && _service != value) _service.Dispose();
                _service = value;
            }
        }

        public static bool Created => _service != null;
    }
}
