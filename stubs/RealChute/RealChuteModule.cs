// Stand-in for the RealChute plug-in's part module, plainly: its deploy event marks the chute as deployed.
// Only what the MSL code reaches by name (the field oneWasDeployed and the event GUIDeploy).
namespace RealChute
{
    public class RealChuteModule : PartModule
    {
        public bool oneWasDeployed;

        [KSPEvent(guiActive = true, guiName = "Deploy Chute")]
        public void GUIDeploy() { oneWasDeployed = true; }
    }
}
