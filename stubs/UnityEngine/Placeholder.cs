// Stand-in for Unity's UnityEngine (placeholder until the engine stand-in lands).
namespace UnityEngine { }
