// Stand-in for the game's own two-field tuple (global namespace; fields First and Second).
public class Tuple<T1, T2>
{
    public T1 First;
    public T2 Second;

    public Tuple(T1 first, T2 second) { First = first; Second = second; }
}
