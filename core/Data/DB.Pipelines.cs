using System.Collections.Generic;
using System.Threading.Tasks;
using Privobex.BuildMaster.Data.Tables;

namespace Privobex.BuildMaster.Data
{
    partial class DB
    {
        partial class Context
        {
            /// <summary>Each pipeline name that an application's releases use, once per application.</summary>
            public Task<List<ApplicationPipelines>> Pipelines_GetPipelinesUsedByApplicationsAsync() => this.QueryAsync<ApplicationPipelines>(
                "SELECT DISTINCT Application_Id, Pipeline_Name FROM Releases WHERE Pipeline_Name IS NOT NULL ORDER BY Application_Id, Pipeline_Name");

            /// <summary>
            /// Points the releases (and their builds) that use pipeline <paramref name="Pipeline_Name"/> at
            /// <paramref name="New_Pipeline_Name"/>: those of the application (every application for a
            /// global pipeline), active ones and/or the others as the flags say.
            /// </summary>
            public Task Pipelines_RenamePipelineAsync(string Pipeline_Name, string New_Pipeline_Name, ApplicationId Application_Id, bool UpdateActive_Indicator, bool UpdateInactive_Indicator)
            {
                int? appId = Application_Id.IsGlobal ? (int?)null : Application_Id.Id;
                return this.ExecuteAsync(
                    @"WITH renamed AS (
    UPDATE Releases SET Pipeline_Name = @New_Pipeline_Name
     WHERE lower(Pipeline_Name) = lower(@Pipeline_Name)
       AND (@appId::INT IS NULL OR Application_Id = @appId)
       AND ((@UpdateActive_Indicator AND ReleaseStatus_Code = 'A') OR (@UpdateInactive_Indicator AND ReleaseStatus_Code <> 'A'))
    RETURNING Release_Id
)
UPDATE Builds SET Pipeline_Name = @New_Pipeline_Name
 WHERE lower(Pipeline_Name) = lower(@Pipeline_Name)
   AND (Release_Id IN (SELECT Release_Id FROM renamed)
        OR (@appId::INT IS NULL OR Application_Id = @appId)
           AND ((@UpdateActive_Indicator AND BuildStatus_Code = 'A') OR (@UpdateInactive_Indicator AND BuildStatus_Code <> 'A')))",
                    new { Pipeline_Name, New_Pipeline_Name, appId, UpdateActive_Indicator, UpdateInactive_Indicator });
            }
        }
    }
}
