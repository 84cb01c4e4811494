// The plan editor (WebResources.PlanEditor), which no page of this version includes.
