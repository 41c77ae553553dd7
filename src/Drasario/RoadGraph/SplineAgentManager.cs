/*
 * Keeps agents in per-arc buckets based on their Location and, on each Update, measures the graph
 * distance from a main position to every agent. Update snaps the main position to the nearest
 * spline location, relocates non-static agents (static ones are located once when added), and then
 * runs the distance recorder from the main location. Each arc the recorder visits calls UpdateArc,
 * which reports a blended distance to every agent in that arc's bucket. Relocation must come
 * before the distance pass because the buckets decide which agents an arc visit reaches.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Drasario.RoadGraph
{
  public class
    SplineAgentManager<TNode, TArc> where TNode : SplineNode<TNode, TArc> where TArc : SplineArc<TNode, TArc>
  {
    public SplineAgentManager(Graph<TNode, TArc> graph)
    {
      _graph = graph;
      _agents = new List<SplineAgent>();

      // One bucket per graph arc, sized once here, so every agent's ArcIndex must stay below the
      // arc count the graph had at construction.
      _arcsAgents = new List<SplineAgent>[graph.Arcs.Count];

      for (var i = 0; i < _arcsAgents.Length; i++)
        _arcsAgents[i] = new List<SplineAgent>(16);

      _distanceRecorder = new DistanceRecorder<TNode, TArc>(_graph);
      _distanceRecorder.Visitor.VisitArc += UpdateArc;
    }

    /// <summary>
    /// Debug drawing flag
    /// </summary>
    public bool DebugDraw
    {
      get { return _debugDraw; }
      set { _debugDraw = value; }
    }

    /// <summary>
    /// Minimal distance to mainAgent.
    /// </summary>
    public float MinDistance
    {
      get { return _minDistance; }
      set { _minDistance = value; }
    }

    /// <summary>
    /// Maximal distance foreach Agent to mainAgent
    /// </summary>
    public float MaxDistance
    {
      get { return _distanceRecorder.MaxDistance; }
      set { _distanceRecorder.MaxDistance = value; }
    }

    /// <summary>
    /// The main agent will has a distance to zero to all other agents
    /// </summary>
    public Vector3 MainAgentPosition
    {
      get { return _mainAgentPosition; }
      set { _mainAgentPosition = value; }
    }

    public SplineLocation MainAgentLocation
    {
      get { return _mainAgentLocation; }
    }

    public void AddAgent(SplineAgent agent)
    {
      _agents.Add(agent);
      // The agent is bucketed by the Location it arrives with; non-static agents are relocated on
      // the next UpdateAgentsLocations.
      GetAgents(agent.Location.ArcIndex).Add(agent);

      if (agent.IsStatic)
        UpdateLocation(_agents.Count - 1);
    }

    public void RemoveAgent(SplineAgent agent)
    {
      // Bucket removal uses the current Location, which matches the bucket because UpdateLocation
      // moves the agent whenever its arc changes.
      if (_agents.Remove(agent))
        GetAgents(agent.Location.ArcIndex).Remove(agent);
    }

    public void UpdateAgentsLocations()
    {
      for (var i = 0; i < _agents.Count; i++)
      {
        if (!_agents[i].IsStatic)
          UpdateLocation(i);
      }
    }

    private void UpdateLocation(int agentIndex)
    {
      var agent = _agents[agentIndex];
      var position = agent.GetPosition();
      var newLocation = NearestSpline.GetNearest(_graph, position, agent.Location);

      // Buckets change only when the arc changes; otherwise only the location within the arc is
      // replaced.
      if (newLocation.ArcIndex != agent.Location.ArcIndex)
      {
        GetAgents(agent.Location.ArcIndex).Remove(agent);
        GetAgents(newLocation.ArcIndex).Add(agent);
      }

      agent.Location = newLocation;
    }

    private List<SplineAgent> GetAgents(int arcIndex)
    {
      return _arcsAgents[arcIndex];
    }

    private void UpdateAgentsDistances()
    {
      _distanceRecorder.Clear();
      _distanceRecorder.Start(_mainAgentLocation, StartingArcForcedDirection.None);
    }

    public void Update()
    {
      _mainAgentLocation = NearestSpline.GetNearest(_graph, _mainAgentPosition, _mainAgentLocation);

      UpdateAgentsLocations();
      UpdateAgentsDistances();
    }

    private void UpdateArc(TArc arc, bool reversed, VisitParameters parameters)
    {
      var agents = GetAgents(arc.Index);

      for (var i = 0; i < agents.Count; i++)
      {
        var agent = agents[i];
        // Agents on arcs the recorder does not visit get no UpdateDistance call in this pass.
        var distance = _distanceRecorder.GetDistance(arc, reversed, agent.Location);

        distance = AdjustDistance(distance, agent.GetPosition());

        agent.UpdateDistance(distance);
      }
    }

    public float AdjustDistance(float distance, Vector3 position)
    {
      var positionDistance = Vector3.Distance(position, _mainAgentPosition);

      // Within _minDistance the straight-line distance is blended in with a squared weight. For
      // example, a minimum of 64, a straight distance of 32 and a graph distance of 100 give a
      // weight of 0.25 and a result of 32 + 0.25 × 68 = 49. With a minimum of zero the condition
      // never holds for a non-negative distance, so no division by zero occurs.
      if (positionDistance < _minDistance)
      {
        var blendWeight = positionDistance / _minDistance;
        blendWeight *= blendWeight;

        distance = Mathf.Lerp(positionDistance, distance, blendWeight);
      }

      return distance;
    }

    private Graph<TNode, TArc> _graph;
    private List<SplineAgent> _agents;
    private DistanceRecorder<TNode, TArc> _distanceRecorder;
    private List<SplineAgent>[] _arcsAgents;

    private bool _debugDraw;
    private SplineLocation _mainAgentLocation;
    private Vector3 _mainAgentPosition;

    private float _minDistance = 64;
  }
}
