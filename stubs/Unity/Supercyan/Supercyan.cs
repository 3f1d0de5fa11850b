// Stands in for the Supercyan "Free Voxel People" Unity asset: PlayerAttach imports its namespace
// and takes no type from it, so one placeholder type makes the import resolve.
namespace Supercyan.FreeVoxelPeople { public static class Placeholder { } }
