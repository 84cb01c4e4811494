/*
 * Pairs a deployable id with the id of a deployable it depends on.
 */
namespace Privobex.BuildMaster.Data.Tables
{
    public sealed class DeployableDependencies
    {
        public int Deployable_Id { get; set; }
        public int DependsOn_Deployable_Id { get; set; }
    }
}
