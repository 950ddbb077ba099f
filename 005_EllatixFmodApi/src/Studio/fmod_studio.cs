/*
 * Five structs each turn a managed callback delegate into an unmanaged function pointer stored in
 * one nint field, so the struct can stand in for a native callback argument. They all work alike:
 * the constructor, or the implicit conversion from the matching delegate type, fills the pointer,
 * and a null delegate yields a zero pointer. The pointer does not keep the delegate reachable, so
 * the caller must hold a reference to it for as long as native code may call it.
 */
using System.Runtime.InteropServices;

namespace Ellatix.FmodApi.Studio
{
    public struct CommandReplayFrameCallbackPtr
    {
        /// <summary>
        /// As the only field, it gives the struct the size and layout of a native pointer; a
        /// default instance holds zero.
        /// </summary>
        nint _ptr;
        public CommandReplayFrameCallbackPtr(CommandReplayFrameCallback @delegate)
        {
            // Checking for null first avoids calling Marshal.GetFunctionPointerForDelegate with
            // null, which throws ArgumentNullException.
            _ptr = @delegate == null ? 0 : Marshal.GetFunctionPointerForDelegate<CommandReplayFrameCallback>(@delegate);
        }
        /// <summary>
        /// Lets a delegate be passed directly wherever this struct is expected; it builds a new
        /// pointer on each conversion.
        /// </summary>
        public static implicit operator CommandReplayFrameCallbackPtr(CommandReplayFrameCallback @delegate) => new CommandReplayFrameCallbackPtr(@delegate);
    }
    public struct CommandReplayLoadBankCallbackPtr
    {
        nint _ptr;
        public CommandReplayLoadBankCallbackPtr(CommandReplayLoadBankCallback @delegate)
        {
            _ptr = @delegate == null ? 0 : Marshal.GetFunctionPointerForDelegate<CommandReplayLoadBankCallback>(@delegate);
        }
        public static implicit operator CommandReplayLoadBankCallbackPtr(CommandReplayLoadBankCallback @delegate) => new CommandReplayLoadBankCallbackPtr(@delegate);
    }
    public struct CommandReplayCreateInstanceCallbackPtr
    {
        nint _ptr;
        public CommandReplayCreateInstanceCallbackPtr(CommandReplayCreateInstanceCallback @delegate)
        {
            _ptr = @delegate == null ? 0 : Marshal.GetFunctionPointerForDelegate<CommandReplayCreateInstanceCallback>(@delegate);
        }
        public static implicit operator CommandReplayCreateInstanceCallbackPtr(CommandReplayCreateInstanceCallback @delegate) => new CommandReplayCreateInstanceCallbackPtr(@delegate);
    }
    public struct EventCallbackPtr
    {
        nint _ptr;
        public EventCallbackPtr(EventCallback @delegate)
        {
            _ptr = @delegate == null ? 0 : Marshal.GetFunctionPointerForDelegate<EventCallback>(@delegate);
        }
        public static implicit operator EventCallbackPtr(EventCallback @delegate) => new EventCallbackPtr(@delegate);
    }
    public struct StudioSystemCallbackPtr
    {
        nint _ptr;
        public StudioSystemCallbackPtr(StudioSystemCallback @delegate)
        {
            _ptr = @delegate == null ? 0 : Marshal.GetFunctionPointerForDelegate<StudioSystemCallback>(@delegate);
        }
        public static implicit operator StudioSystemCallbackPtr(StudioSystemCallback @delegate) => new StudioSystemCallbackPtr(@delegate);
    }
}
