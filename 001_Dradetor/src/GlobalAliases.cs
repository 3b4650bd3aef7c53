// EProfile is the name part of the code uses for the table profiles (P).
global using EProfile = Dradetor.P;
global using Dradetor.Internal;
global using Aegis;
// The work states (Works.StateID) are the item states S.
global using EState = Dradetor.S;
// The names the planning and engine code use for the profiles (P) of the items events tell about.
global using EntityID = Dradetor.P;
global using EPlanX = Dradetor.P;
// The layout states are the item states S.
global using LS = Dradetor.S;
// The engine names the transitions it fires triggers.
global using Trigger = Aegis.T;
// The UI library and the API use the core's internal members.
[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("Dradetor.UI")]
[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("Dradetor.API")]
[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("Dradetor")]
