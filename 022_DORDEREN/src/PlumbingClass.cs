/*
 * Byte-sized plumbing class: bulk or service.
 */
namespace DORDEREN;

public enum PlumbingClass : byte
{
    Bulk,
    Service
}
