// Stand-in for the map program's native model types, which this machine lacks: the export contexts only hold
// pointers to them and read no member.
public struct tagMapModelData { }

public struct tagDaeNode { }
