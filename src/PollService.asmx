<%@ WebService Language="C#" Class="pollLogicalLayer.LogicalLayer.DAL.PollService" %>
