// The OtterScript text editor of the plan editor (WebResources.PlanEditor, which no page of this version includes): plans are edited as text, so nothing more is needed here.
