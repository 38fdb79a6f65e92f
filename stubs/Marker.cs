namespace Stubs { internal static class Marker { } }
