// Stands in for UnityEngine.BoxCollider2D (2D physics): the Studio's popups size and place it over
// their panel; the size and offset are kept, nothing collides.
namespace UnityEngine
{
    public partial class BoxCollider2D : Collider2D
    {
        public Vector2 size { get; set; } = Vector2.one;
        public Vector2 offset { get; set; }
    }
}
