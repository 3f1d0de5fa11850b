namespace RalmeTor.Core
{
    /// <summary>Placeholder: Studio's PlayerAttach names this type in a using alias and uses none of its members.</summary>
    public class PlayerSubject { }
}
