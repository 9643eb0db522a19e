/*
 * Declares an empty public class in the engine namespace that holds no state and defines no
 * behaviour.
 */
using LANNOLOR.MHydro.CatchmentDelineation.Data;
using LANNOLOR.MHydro.CatchmentDelineation.Engine;
using LANNOLOR.Solutions.GISManager.Common;
using LANNOLOR.Solutions.GISManager.Interfaces;

namespace LANNOLOR.MHydro.CatchmentDelineation.Engine
{
    public class EngineOperation_Retired
    {
    }
}
