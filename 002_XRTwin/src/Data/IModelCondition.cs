/*
 * Tests an entity with a Scope of self, parents or children; SELF is zero and the default.
 */
namespace XRTwin.Data {
public enum Scope {
    SELF,
    PARENTS,
    CHILDREN
}


public interface IModelCondition {
    Scope                           Scope                       { get; }
    bool                            Evaluate                    (Entity p_entity);
}
}
