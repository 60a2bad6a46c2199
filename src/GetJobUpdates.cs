/*
 * Holds the JobUpdate list that JobAPI's pending-job queries deserialize.
 */
using System;
using System.Collections.Generic;

[Serializable]
public class GetJobUpdates
{
    public List<JobUpdate> updates;
}
