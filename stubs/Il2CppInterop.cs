// Stand-in for Il2CppInterop's wrapper of the game's Il2Cpp lists.
namespace Il2CppSystem.Collections.Generic
{
    public class List<T> : System.Collections.Generic.List<T> { }
}
