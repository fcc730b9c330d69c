// Stand-in for Unity.Collections' fixed strings: a text made from a string and shown as one.
namespace Unity.Collections
{
    public struct FixedString64Bytes
    {
        private string value;
        public static implicit operator FixedString64Bytes(string value) => new FixedString64Bytes { value = value };
        public override string ToString() => value ?? "";
    }

    public struct FixedString128Bytes
    {
        private string value;
        public static implicit operator FixedString128Bytes(string value) => new FixedString128Bytes { value = value };
        public override string ToString() => value ?? "";
    }
}
