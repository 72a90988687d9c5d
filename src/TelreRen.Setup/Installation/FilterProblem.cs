/*
 * Enumerates the outcomes a filter check can report, None first.
 */
namespace TelreRen.Setup.Installation;

internal enum FilterProblem { None, NotChosen, NotListening, OtherPort, SomeAdapters }
