// Stand-in for UnityEngine.Event and EventType: during the OnGUI pass Event.current is a Repaint event;
// outside it Event.current is null.
namespace UnityEngine
{
    public enum EventType
    {
        MouseDown = 0, MouseUp = 1, MouseMove = 2, MouseDrag = 3, KeyDown = 4, KeyUp = 5, ScrollWheel = 6,
        Repaint = 7, Layout = 8, DragUpdated = 9, DragPerform = 10, Ignore = 11, Used = 12,
        ValidateCommand = 13, ExecuteCommand = 14, DragExited = 15, ContextClick = 16,
    }

    public partial class Event
    {
        public EventType type;

        /// <summary>The event being handled; set by the IMGUI pass (see StandIn.DrawList).</summary>
        public static Event current { get; set; }
    }
}
