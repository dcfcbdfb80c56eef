/*
 * A plain data record that bundles a class name, property name, entity id, user id, length and
 * well-known type.
 */
namespace Tobii.Ocumen.IO
{
    [System.Serializable]
    public struct Descriptor
    {
        public string cls;
        public string prop;
        public ulong entity_id;
        public ulong user;
        public ushort len;
        public WellKnownType well_known_type;
    }
} /// namespace Tobii.Ocumen.IO
