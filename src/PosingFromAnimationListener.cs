/// <summary>
/// Callback type that takes a PosingFromAnimation instance and returns nothing.
/// </summary>
public delegate void PosingFromAnimationListener(PosingFromAnimation posingFromAni);
