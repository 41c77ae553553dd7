/*
 * Names seven hotspot kinds, Frame through Internal, with implicit values zero to six in
 * declaration order.
 */
using Drasario.Racing.Actor.VehicleActor;
using Drasario.Racing.Camera;
using Drasario.UI;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public enum CameraHotspotType
{
    Frame,
    Body,
    FrontBumper,
    FrontHood,
    RearHood,
    RearBumper,
    Internal,
}
