/*
 * MessagePack struct keyed by property names as strings, so renaming a property changes its
 * serialized key.
 */
using MessagePack;
using System.Reflection;

namespace DorlaTor.Core.Ipc.Model
{
    [MessagePackObject]
    [Obfuscation(Exclude = true)]
    public struct ReachServiceResult
    {
        [Key(nameof(ServiceProcessId))]
        public int ServiceProcessId { get; set; }

        [Key(nameof(UIProcessChanged))]
        public bool UIProcessChanged { get; set; }
    }
}
