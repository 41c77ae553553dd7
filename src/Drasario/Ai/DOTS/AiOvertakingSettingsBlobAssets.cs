using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Drasario.Common;
using Drasario.Core;
using Drasario.Core.Catalogs;
using Drasario.Core.Game;
using Drasario.Core.Localization;
using Drasario.Game.Actor;
using Drasario.GCU3.Game.Save;
using Drasario.GCU3.Localization;
using Drasario.GCU3.Vehicle;
using Drasario.Racing.Catalogs;
using Unity.Entities;
using Unity.Mathematics;
using UnityEngine;

namespace Drasario.Ai.DOTS
{
	/// <summary>
	/// Initial capacities for the overtaking buffers and lists. They only size the first
	/// allocation, not a maximum count, so exceeding them costs a reallocation or heap spill and is
	/// not an error.
	/// </summary>
	public static class AiOvertakingConstants
	{
		/// <summary>
		/// Starting capacity for the overtaking candidate collection. It is not used as a buffer
		/// attribute here, so changing it does not alter chunk layout.
		/// </summary>
		public const int OVERTAKING_CANDIDATES_START_CAPACITY = 5;
		/// <summary>
		/// Used by InternalBufferCapacity on OvertakingRouteRange. Changing it changes the
		/// archetype's chunk layout.
		/// </summary>
		public const int OVERTAKING_ROUTE_RANGES_START_CAPACITY = 8;
		/// <summary>
		/// Used by InternalBufferCapacity on OvertakingRouteCorridor. Changing it changes the
		/// archetype's chunk layout.
		/// </summary>
		public const int OVERTAKING_ROUTE_CORRIDORS_START_CAPACITY = 4;
	}
}
public interface IBoundsHolder
{
	/// <summary>
	///     The holder's current bounds.
	/// </summary>
	Bounds CurrentBounds { get; }

	/// <summary>
	///     Will trigger for the receivers when the bounds refreshed.
	///     First argument is the new current bounds, second is the old bounds.
	/// </summary>
	event Action<Bounds, Bounds> BoundsRefreshed;
}
public interface IComfortZoneHandler
{
	/// <param name="comfortableTarget">The target position to reach to satisfy the comfort zone for camera variable factors.</param>
	/// <param name="wantedComfortZone">The camera comfortable position source. Giving predefined ones or creating a custom comfort zone (using base default values).</param>
	/// <param name="travelDuration">The duration used for loading the comfort zone. If = 0 will compute a tempo that is maintained all along the distance (and ignoring distanceAfterComfort). If > 0, next travel parameter (distantAfterComfort) will also be applied.</param>
	/// <param name="distanceAfterComfort">The additional distance to cover after reaching the targeted comfortableTarget. Only used when travelDuration is > 0. If distantAfterComfort = 0, spherify will still be applied so, next travel parameter (travelDuration) should be applied prior to distanceAfterComfort parameter recommendations.</param>
	bool PutInComfortZone(Vector3 comfortableTarget, CameraComfortZone wantedComfortZone, float travelDuration, float distanceAfterComfort);
}
/// <summary>
/// Root profile owning the inventory profile plugin.
/// </summary>
public interface IInventoryOwnerProfile : IRootPlayerOwnerProfile
{
	/// <summary>
	/// Inventory plugin profile.
	/// </summary>
	GTSProfile.GTSInventoryProfile InventoryProfile { get; }
}
namespace Drasario.GCU3.Game.PerformanceShop
{
	/// <summary>
	///     Types of cardocking (cars that can be reassembled)
	/// </summary>
	public enum CarDockType
	{
		[LocalizedTooltip( "GCU3.Tooltip.PerformanceShop.CarDock.Wheel.Type" )]
		Wheels,

		[LocalizedTooltip("GCU3.Tooltip.PerformanceShop.CarDock.Chassis.Type")]
		Chassis,
		/// <summary>
		/// Sentinel equal to 2. Keep it last.
		/// </summary>
		Count
	}
}
/// <summary>
/// Job Service profile plugin are located within application profile. We may have to play with profiler validation (<see cref="ApplicationProfileValidationService"/>) in order to prevent serialization of jobs to other player profiles (such as opponents, ghosts (no id?)).
/// </summary>
public interface IJobsOwnerProfile : IRootPlayerOwnerProfile
{
	/// <summary>
	/// Clears the dirty marks that HasJobsDirty reports.
	/// </summary>
	void CleanDirtyJobs();

	bool HasJobsDirty();
}
namespace Drasario.GCU3.Game.PerformanceShop
{
	public enum MergeState
	{
		/// <summary>
		/// Unknown merged state.
		/// </summary>
		Unknown,
		Merged,
		Unmerged
	}
}
/// <summary>
/// Root profile owning the multiple versioned optional contexts edition plugin.
/// </summary>
public interface IContextsOwnerProfile : IRootPlayerOwnerProfile
{
	List<GTSPurchasedContextProfile> PurchasedContexts { get; }
}
namespace Drasario.GCU3.Catalogs
{

public interface IVehicleSelectionOverride
{
	List<GCU3VehicleSaveData> AvailableVehicles();
}
}
public interface IWalletOwnerProfile : IRootPlayerOwnerProfile
{
	/// <summary>
	/// Wallet plugin profile.
	/// </summary>
	GTSProfile.GTSWalletProfile WalletProfile { get; }
}
namespace Drasario.GCU3.Game
{
	/// <summary>
	///     This IPassive interface provide the fondamental elements required to implement a new passive type.
	///     Passive are progression modifier; they can either improve a reward value or add new reward (such as
	///     credits or experience perks). They are earned when the player progress on the Engineer Progression
	///     tree (<see cref="GCU3EngineerSkillTreeData"/>
	///     Each passive nodes activation status is saved and resolved at runtime when the player gain new reward (in this
	///     case) or others features
	///     such as listening to the player move in the scouting power feature).
	///     A passive node can have multiple type of passive; for instance, the generic node designed to
	///     give extra physical reward (<see cref="EngineerPhysicalRewardModifierActivation"/>) implements both <see cref = "IPassive" />
	///     and <see cref="IGCU3RewardInstantiationModifier" />.
	/// </summary>
	public interface IPassive
	{
		PassiveType GetPassiveType();
		string GetTypeName();
		LocalizedString GetLocalizedTitle();
		LocalizedString GetLocalizedDescription();
		List<ReplacementStringKeyValue> GetReplacementStringKeys();
	}
	/// <summary>
	///     Typing passive.
	/// <list type="bullet">
	///     <item>
	///         <see cref="ValueModifier"/>
	///         Define a value at parameter that will add a
	///         specified amount to the player party/player engineer scouting power.
	///     </item>
	///      <item>
	///         <see cref="Unlock"/>
	///         Define a specified feature/content that will be unlocked upon
	///         called when the player unlocked the passive node.
	///     </item>
	/// </list>
	/// <see cref="None"/> - Since Dec 2022, the external skill tree data follow a new architecture that is less
	/// modular than passive. Passive are only earn to progress on the engineer skill tree (this architecture
	/// might change again but as we go...).
	/// </summary>
	public enum PassiveType
	{
		ValueModifier,
		Unlock,
		None
	}
}
namespace Drasario.GCU3.Game.LoadingScreen
{
	internal interface IGCU3LoadingHandler
	{
		/// <summary>
		///     Compute the loading title from the current game mode data.
		///     The title provider can provide a title that correspond to a <see cref="ProjectSpecificGameMode"/> target or a <see cref="Game.GCU3GameModes"/>
		///     target.
		/// </summary>
		/// <param name="gameModeData">The game mode data of the target mode.</param>
		/// <returns>The loading etries as Localized data</returns>
		string ComputeTitle(IGameModeData gameModeData);

		/// <summary>
		///     Compute the normalized progression that will be used to fill the progression bar from the source of progression
		///     (<see cref="LoadingService.UnscaledLoadingDuration"/>).
		/// </summary>
		/// <param name="unscaledLoadingTime">The source of progression for the progress bar</param>
		/// <returns></returns>
		float ComputeNormalizedProgression(float unscaledLoadingTime);

	}
}
namespace Drasario.GCU3.BiomeLibraries
{
	public interface FileCheckoutProxy : IProjectProxy
	{
		bool IsFileInDepot(string microBiomeExportPath);
		bool TryGetWritePermission(string microBiomeExportPath);
		bool CheckoutFile(string fileToCheckout);
		bool MarkFileForAdd(string fileToAdd);
	}
}
namespace Drasario.GCU3.Game.PerformanceShop
{
	/// <summary>
	/// The constructability state of a performance shop building (<see cref="BuildingEntity"/>).
	/// </summary>
	public enum BuildingConstructability
	{
		/// <summary>
		/// Default state.
		/// Under certain conditions, the building may go from <see cref="Deployable"/> state to this one
		/// when for instance it gets a not unlocked upgrade (<see cref="GCU3BuildingSave.GameplayUpgrades"/>)
		/// (see <see cref="BuildingState.EngineerDeployableState"/>).
		/// </summary>
		Default,

		/// <summary>
		/// The building can not be seen in the performance shop and can not be build.
		/// Happens when the player has the max amount of the building to build (<see cref="GCU3BuildingSave.EnginesCapacity"/>).
		/// </summary>
		Locked_Player,

		/// <summary>
		/// The building is bought, but the workshop doesn't have any free slot for it (because all the possible
		/// slots contain another deployed building).
		/// </summary>
		Locked_Count,

		/// <summary>
		/// The building is loaded and valid in its current environment.
		/// </summary>
		Deployable,

		/// <summary>
		/// The building is loaded, but its deployable condition failed on it.
		/// Happens for instance when the player did not hire enough engineers (<see cref="GCU3BuildingSave.DeployableConditions"/>).
		/// </summary>
		Locked_Conditional
	}
}
namespace Drasario.GCU3.Game.PerformanceShop
{
	/// <summary>
	/// The current available actions when a building is contextually selected.
	/// </summary>
	public enum BuildingContextualAction
	{
		HireEmployee,
		AddEmployee,
		TrainEmployee,
		UpgradeEmployee,
		UpgradeBuilding,
		MoveBuilding,
		Details,
		Cancel,
		DisassembleBuilding,
		DisassemblePark,
	}
}

namespace Drasario.GCU3.Game.PerformanceShop
{
	/// <summary>
	/// A type for showcasing messages.
	/// </summary>
	public enum BuildingEventType
	{
		/// <summary>
		/// When graphics are created for the first time (<see cref="BuildingEntity.GraphicsCreated"/>).
		/// </summary>
		GraphicsCreated,

		/// <summary>
		/// When graphics are refreshed (<see cref="BuildingEntity.RefreshGraphics"/>).
		/// </summary>
		GraphicsRefreshed,

		/// <summary>
		/// When graphics are deleted (<see cref="BuildingEntity.GraphicsDeleted"/>).
		/// </summary>
		GraphicsDeleted,

		/// <summary>
		/// When building is deleted.
		/// </summary>
		Deleted,

		/// <summary>
		/// When building construction started and timer reset (<see cref="BuildingEntity.AfterConstructionStarted"/>).
		/// </summary>
		ConstructionStarted,

		/// <summary>
		/// When building construction complete (<see cref="BuildingEntity.AfterConstructionComplete"/>).
		/// </summary>
		ConstructionComplete,

		/// <summary>
		/// When building redeployment complete (<see cref="BuildingEntity.AfterReDeploymentComplete()"/>).
		/// BY DEFAULT, FOR ALL BUILDINGS, <see cref="ConstructionComplete"/> is called before COMPLETE_REDEPLOYMENT
		/// or READY_AFTER_CONSTRUCTION.
		/// </summary>
		RedeploymentComplete,

		/// <summary>
		/// When building ready (for compatible buildings) (<see cref="BuildingEntity.AfterConstructionComplete"/>).
		/// BY DEFAULT, FOR ALL BUILDINGS, <see cref="ConstructionComplete"/> is called before <see cref="RedeploymentComplete"/>
		/// or READY_AFTER_CONSTRUCTION.
		/// </summary>
		ReadyAfterConstruction,

		/// <summary>
		/// Sentinel equal to the number of event types (8). It must stay last, and new events go
		/// before it.
		/// </summary>
		Count
	}
}
namespace Drasario.GCU3.Game.PerformanceShop
{
	public enum BuildingOrientation
	{
		/// <summary>
		/// Normal orientation.
		/// </summary>
		Normal,

		/// <summary>
		/// Clockwise 90 degree turn.
		/// </summary>
		CW_90,

		/// <summary>
		/// Clockwise 180 degree turn.
		/// </summary>
		CW_180,

		/// <summary>
		/// Clockwise 270 degree turn.
		/// </summary>
		CW_270,

		/// <summary>
		/// Amount of orientations.
		/// </summary>
		Count
	}
}
namespace Drasario.GCU3.Game.PerformanceShop
{
	public enum BuildingPhase
	{
		/// <summary>
		/// The building is not sent to the server yet, is still in GCU3 or we are deploying it on a grid.
		/// </summary>
		Preview,

		/// <summary>
		/// In the middle of an upgrade.
		/// </summary>
		Upgrading,

		/// <summary>
		/// The building is doing anything special.
		/// </summary>
		Idle,

		/// <summary>
		/// The building is producing something.
		/// </summary>
		Functionning,

		/// <summary>
		/// The building is not digesting a usable vehicle as input.
		/// </summary>
		Waiting_Worker,

		/// <summary>
		/// The building is pimping a vehicle.
		/// </summary>
		Pimping_Vehicle,

		/// <summary>
		/// The building is repairing a vehicle.
		/// </summary>
		Repair_Vehicle,

		/// <summary>
		/// The building has been disassembled.
		/// </summary>
		Disassembled,

		/// <summary>
		/// The building is being redeployed.
		/// </summary>
		ReDeploying,
		/// <summary>
		/// Sentinel for the number of phases. Any phase added after it would be left out of code
		/// sized by Count.
		/// </summary>
		Count // Leave me last
	}
}
namespace Drasario.GCU3.Game.PerformanceShop
{
	public enum BuildingUpgradability
	{
		/// <summary>
		/// The building can be upgraded
		/// </summary>
		Possible,

		/// <summary>
		/// The building can't be upgraded because we are already at max rank
		/// </summary>
		Impossible_MaxRank,

		/// <summary>
		/// The building can't be upgraded because the player hasn't leveled its engineer enough
		/// </summary>
		Conditioned_RankLocked,

		/// <summary>
		/// The building can't be upgraded because it needs X building ranks more to be upgraded.
		/// </summary>
		Conditioned_EndurancePoint,
	}
}
namespace Drasario.GCU3.Game.PerformanceShop
{
	/// <summary>
	/// Tips localization keys for all buildings
	/// </summary>
	public enum BuildingsTips
	{
		/// <summary>
		/// Tip for the player to upgrade a building or to find a specific part before installing the part. When this tip
		/// is displayed, the player can not install the part because the associated building needs to be upgraded first.
		/// </summary>
		InstallPart_NeedUpgrade,
		NoFreeEngineer,
		NoEngineer,
		NoEmployeeArea,
		Insufficient_Level_Upgrade,
	}
}
public interface IRewardsOwnerProfile : IRootPlayerOwnerProfile
{
	List<ISerializable> Rewards { get; }
}
namespace Drasario.Ai.DOTS
{
	/// <summary>
	/// Read-only overtaking tuning shared through a blob asset. Values are baked once, and every
	/// entity referencing the same blob sees the same numbers.
	/// </summary>
	public struct AiOvertakingSettingsBlob
	{
		public float maxOvertakingPathLateralDeviationChangeSpeed;
		/// <summary>
		/// Two endpoints packed in a float2, one per component. The code does not enforce x &lt;=
		/// y.
		/// </summary>
		public float2 candidatesPathDistanceRange;
		/// <summary>
		/// Separate time-to-collision limits for choosing candidates and for choosing targets let
		/// the two filters be tuned apart.
		/// </summary>
		public float maxTtcForOvertakingCandidates;
		public float maxTtcForOvertakingTargets;
		public float corridorTraversalDistance;
		/// <summary>
		/// Step used when walking a corridor up to corridorTraversalDistance. A zero or negative
		/// step would give no forward progress if used as a loop increment.
		/// </summary>
		public float corridorTraversalDistanceStep;
		public float maxVelocityToBeConsideredSlow;
		public float slowOpponentsMinValidCorridorDistance;
		public float maxTtcToStartOvertaking;
		public float corridorAdditionalDistanceToCheck;
		public float minSafeTtc;
		public float minNoseToTailToFinishOvertaking;
		public float maxRepulsionForOvertakingRouteRange;
		public float minScoreForValidOvertakingRouteRange;
		/// <summary>
		/// Nested by value, so the scoring weights are baked into the same blob as the rest of the
		/// settings.
		/// </summary>
		public OvertakingTargetPriorityScoreSettings
			overtakingTargetPriorityScoreSettings;
	}
	/// <summary>
	/// Serializable so it can be authored in the inspector before being copied into the blob.
	/// </summary>
	[Serializable]
	public struct OvertakingTargetPriorityScoreSettings
	{
		/// <summary>
		/// The four weights and their max values go together. Each max* field bounds one score
		/// term, and a zero max would be a division by zero if the term is normalized by it.
		/// </summary>
		public float maxScoreForOvertakingTargetPriority;
		public float weightDistanceScore;
		public float weightTTCScore;
		public float weightLateralDeviationScore;
		public float weightDeltaVelocityScore;
		public float maxDistanceScore;
		public float maxTtcScore;
		public float maxLateralDeviation;
		public float maxDeltaVelocity;
	}
	/// <summary>
	/// The inline capacity sets how many range elements live inside the entity chunk before the
	/// buffer moves to heap memory. Raising it enlarges every entity that carries this buffer, so
	/// fewer entities fit per chunk.
	/// </summary>
	[InternalBufferCapacity( AiOvertakingConstants.OVERTAKING_ROUTE_RANGES_START_CAPACITY )]
	public struct OvertakingRouteRange : IBufferElementData
	{
		public HeatmapIndexRange indexRange;
	}
	/// <summary>
	/// Corridors get their own, smaller inline capacity. Entities holding more than this many spill
	/// to heap storage rather than failing.
	/// </summary>
	[InternalBufferCapacity( AiOvertakingConstants.OVERTAKING_ROUTE_CORRIDORS_START_CAPACITY )]
	public struct OvertakingRouteCorridor : IBufferElementData
	{
		public OvertakingRouteCorridorData value;
	}
}
namespace Drasario.Ai.DOTS
{
	/// <summary>
	/// Bit flags stored in one byte, so both sides can be held at once: Left | Right is 3. Test
	/// with a mask rather than equality when both sides may be set.
	/// </summary>
	[Flags]
	public enum OvertakingSide : byte
	{
		/// <summary>
		/// Zero means no side. HasFlag(None) is always true, so check for None by comparing with 0.
		/// </summary>
		None = 0,
		Left = 1 << 0,
		Right = 1 << 1
	}
	/// <summary>
	/// Byte-backed so it packs into components. None is the default zero value for a fresh
	/// component.
	/// </summary>
	public enum OvertakingSubState : byte
	{
		None,
		OnGoing,
		Waiting,
		Cancelled,
	}
	/// <summary>
	/// Byte-backed stages of one overtake. The order of declaration follows the sequence from
	/// target detection to cutting back, with Invalid as the exit used to drop the temporary data.
	/// </summary>
	public enum OvertakingTargetStatus : byte
	{
		// the overtaking target has just been added (We cannot position on this side)
		JustAdded,
		// the overtaking target is coming closer to us (we can start positioning on this side)
		ComingCloserToTarget,
		// we are following the overtaking target
		Following,
		// we have reach a point at which we know we are overtaking the overtaking target
		Overtaking,
		// we are cutting back on the target lane
		Finishing,
		// the overtaking target may be too close or too slow for us to be able to overtake him (use this status to remove the temporary data on the player)
		Invalid
	}
	/// <summary>
	/// Holds only a reference to the shared blob, so the component stays small. The blob must stay
	/// alive while any entity points to it.
	/// </summary>
	public struct OvertakingSettingsBlobContainer : IComponentData,
		IQueryTypeParameter
	{
		public BlobAssetReference<AiOvertakingSettingsBlob> blobReference;
	}
	/// <summary>
	/// Per-entity outputs of path following, read by the driving layer.
	/// </summary>
	internal struct PathFollowingDrivingTargets : IComponentData,
		IQueryTypeParameter
	{
		public float steeringAngleTarget;
		public float velocityTarget;
		public float timeToReachVelocityTarget;
		/// <summary>
		/// Kept as a raw byte rather than an enum type so the component stays blittable and
		/// compact. The byte's meaning lives with the code that writes it.
		/// </summary>
		public byte drivingStrategy;
	}
}
namespace Drasario.Core
{
	public enum GCU3Platforms
	{
		PC,
		PS5Series,
		Switch2
	}
}
public interface IRootPlayerOwnerProfile
{
	IPlayerProfile RootPlayerProfile { get; }
}
namespace Drasario.GCU3.Game.Credits
{
	public enum CreditsHierarchyLevel
	{
		Company,
		Department,
		Category,
		Job,
		Employee
	}
}
namespace Drasario.GCU3.Game.PerformanceShop
{
	public enum CarDragControlStyle
	{
		Touch,
		Stick
	}
}
namespace Drasario.GCU3.Game
{
	/// <summary>
	/// Values are explicit and not contiguous: 2 and 4 to 6 are unused. Any stored or authored
	/// value must keep its number, so new entries need fresh numbers and existing ones must not be
	/// renumbered.
	/// </summary>
	public enum WeatherType
	{
		/// <summary>
		/// GCU3_M3_C1
		/// </summary>
		MorningClear = 0,

		/// <summary>
		/// TC_M2_C4
		/// </summary>
		IntenseFoggy = 1,

		/// <summary>
		/// NM_M2_C3
		/// </summary>
		FoggyMorning = 3,

		/// <summary>
		/// SFC_M2_C3
		/// </summary>
		SunnyLightClouds = 7,

		/// <summary>
		/// VSMax_M1_C4
		/// </summary>
		SunsetHollywood = 8,

		/// <summary>
		/// LV_M2_C4
		/// </summary>
		SkyOnFireSunset = 9,

		/// <summary>
		/// TC_M3_C2
		/// </summary>
		SunsetGolden = 10,

		/// <summary>
		/// NM_M1_C4
		/// </summary>
		ZenMorning = 11,

		/// <summary>
		/// LV_M2_C5
		/// </summary>
		PopNight = 12,

		/// <summary>
		/// VSMax_M1_C3
		/// </summary>
		NightHighway = 13,
	}
}
namespace Drasario.GCU3.Actor
{
	public interface ITeleportDynamicsActorModule : IActorModule,
		IDeletable
	{
		event Action<Entity> TeleportationEnded;

		void TeleportDynamicsAt( Vector3 targetPosition,
		                         Quaternion targetRotation );

		void TeleportDynamicsAt( Vector3 targetPosition,
		                         Quaternion targetRotation,
		                         Vector3 targetVelocity,
		                         Vector3 targetAngularVelocity );

		void TeleportDynamicsAtParent( IActor parentActor,
		                               Vector3 targetLocalPosition,
		                               Quaternion targetLocalRotation );

		void TeleportDynamicsAtParent( IActor parentActor,
		                               Vector3 targetLocalPosition,
		                               Quaternion targetLocalRotation,
		                               Vector3 targetLocalVelocity,
		                               Vector3 targetLocalAngularVelocity );

		void TeleportDynamicsAtParent( EntityCommandBuffer ecb,
		                               IActor parentActor,
		                               Vector3 targetLocalPosition,
		                               Quaternion targetLocalRotation );

		void TeleportDynamicsAtParent( EntityCommandBuffer ecb,
		                               IActor parentActor,
		                               Vector3 targetLocalPosition,
		                               Quaternion targetLocalRotation,
		                               Vector3 targetLocalVelocity,
		                               Vector3 targetLocalAngularVelocity );
	}
}
namespace Drasario.GCU3.Game
{
	/// <summary>
	/// Backed by a byte with explicit numbers, so every value must stay within 0 to 255 and keep
	/// its number.
	/// </summary>
	public enum GCU3GameModes : byte
	{
		// Start value for racer mode game modes. Please define accordingly.
		[Obsolete]
		TitleScreen = 10,

		CarDealer = 40,
		PerformanceShop = 41,

		// Start of test game modes
		[Obsolete("Deleted on April 2024 (52084)")]
		Countdown = 60,
		/// <summary>
		/// Obsolete members keep their numbers so stored or referenced values still parse. Reusing
		/// 60 or 62 to 67 for a new mode would make old data resolve to it.
		/// </summary>
		[Obsolete("Deleted on May 2025 (80193)")]
		Test = 62,
		[Obsolete("Deleted on April 2024 (52084)")]
		Classic = 63,
		[Obsolete("Deleted on April 2024 (52084)")]
		Duel = 64,
		[Obsolete("Deleted on April 2024 (52084)")]
		TimeAttack = 65,
		[Obsolete("Deleted on April 2024 (52084)")]
		GentleRun = 66,
		[Obsolete("Deleted on April 2024 (52084)")]
		FreeRoaming = 67,
	}
	/// <summary>
	/// An ICountryGameModeData with all data regarding this sort of game mode:
	///     * CountryId: the id of the country we are in (note that we use specific UniqueId class instead of a simple string to maintain proper data integrity)
	/// </summary>
	public interface ICountryGameModeData : IGameModeData,
		IDeletable
	{
		UniqueId CountryId { get; }
	}
}
namespace Drasario.GCU3.Game.LoadingScreen
{
	/// <summary>
	/// Validate a transition from a game mode to another looking at both game mode without behaving in a specific way given the source or the target.
	/// </summary>
	public interface IGCU3LoadingScreenSingleRule
	{
		/// <summary>
		/// Check if the rule validate a transition from a game mode to another looking at both game mode without behaving in a specific way given the source or the target.
		/// </summary>
		/// <param name="sourceMode">The source game mode (comming from)</param>
		/// <param name="targetMode">The target game mode (entering in)</param>
		/// <param name="gameModeData">The game mode data of the target mode.</param>
		/// <returns>True if the rule validate the transition from the specific game mode to another.</returns>
		bool Validates( in ProjectSpecificGameMode sourceMode, in ProjectSpecificGameMode targetMode, in IGameModeData gameModeData );
	}
}
namespace Drasario.GCU3.Game.PerformanceShop
{
	public enum IncompatibleVehiclePolicy
	{
		None,
		Show
	}
}
namespace Drasario.GCU3.Game.PerformanceShop
{
	public enum EngineerContract
	{
		Resident,
		Social
	}
}
namespace Drasario.GCU3.Game.PerformanceShop
{
	/// <summary>
	/// Possible locations to spawn an engineer.
	/// </summary>
	public enum EngineerSpawnRule
	{
		/// <summary>
		///     <para>Spawn the closest engineer locker from the player position</para>
		///     <para>If no locker is specified in the building graphic prefab, fallback to spawn at building position</para>
		/// </summary>
		Locker,

		/// <summary>
		/// Spawn at random point generated inside the building.
		/// </summary>
		Random,

		/// <summary>
		/// Spawn at a given location ( regardless of the building position or lockers position )
		/// </summary>
		Specific
	}
}
namespace Drasario.GCU3.Game.Engineers
{
	/// <summary>
	///     Status of POI : defines if it's a valid POI or why POI is invalid if it is
	/// </summary>
	public enum EngineerPOIStatus
	{
		/// <summary>
		/// POI is valid
		/// </summary>
		Valid,

		/// <summary>
		///     POI become invalid because another dynamic object was spawned on it without StaticPOIEngagementTracker
		///     component
		/// </summary>
		Invalid_Inaccessible,

		/// <summary>
		///     POI become invalid because parent dynamic object was destroyed
		/// </summary>
		Invalid_Destroyed
	}
}
namespace Drasario.GCU3.Game.Engineers
{
	public interface IEngineerAnimatedPOI
	{
		/// <summary>
		/// Set engineer animation handlers parameters with POI parameters
		/// </summary>
		/// <param name="engineerAnimationHandler"></param>
		/// <returns>true if animations are successfully synchronized, false otherwise</returns>
		bool TrySynchronizeAnimations(
			GCU3EngineerAnimationHandler engineerAnimationHandler );
	}
}
namespace Drasario.GCU3.Game.Engineers
{
	/// <summary>
	/// Interface of point of interest that engineer can interact with
	/// </summary>
	public interface IEngineerPOI
	{
		Vector3 Location { get; }
		Quaternion Rotation { get; }

		string Identifier { get; }

		/// <summary>
		/// Status of POI : available, destroyed or occupied by non-engineer mobile dynamic object
		/// </summary>
		EngineerPOIStatus Status { get; }

		/// <summary>
		/// action when status is updated
		/// </summary>
		event Action<EngineerPOIStatus> StatusChanged;

		/// <summary>
		/// Does this POI is eligible to be used for any of those usages
		/// </summary>
		/// <param name="usageFlags">Usages to match " any of "</param>
		/// <returns></returns>
		bool MatchesUsage( EngineerPOIUsageFlags usageFlags );
	}
}
namespace Drasario.GCU3.Game.Engineers
{
	/// <summary>
	/// Interface of points of interest providers
	/// </summary>
	public interface IEngineerPOIProvider
	{
		/// <summary>
		/// Retrieves an available point of interest of desired type
		/// </summary>
		/// <param name="usageFlags">Usages to match " any of "</param>
		/// <returns>returns null if there is no available point of interest</returns>
		IEngineerPOI GetFreePOI( EngineerPOIUsageFlags usageFlags );

		/// <summary>
		/// whether the requested occupation is successfull
		/// user is responsible for releasing the spot when free.
		/// </summary>
		/// <param name="engineerPOI"></param>
		/// <param name="occupant"></param>
		/// <returns></returns>
		bool OccupyPOI( IEngineerPOI engineerPOI, object occupant );

		/// <summary>
		/// whether the requested occupation release is successfull
		/// </summary>
		/// <returns></returns>
		bool ReleasePOI( IEngineerPOI engineerPOI, object occupant );
	}
}
namespace Drasario.GCU3.Game.Engineers
{
	/// <summary>
	/// Handle constraints on engineer roaming target location.
	/// </summary>
	public interface IZoningRestriction
	{
		/// <summary>
		/// Compute roaming location.
		/// </summary>
		/// <returns>Roaming location.</returns>
		Vector3 ChoseRoamingTargetLocation();
	}
}
namespace Drasario.GCU3.Game.PerformanceShop
{
	/// <summary>
	/// Notification message about engineer transactions.
	/// </summary>
	public enum EngineerTips
	{
		Crew_Limit,
		Insufficient_Level,
		Cant_Replace_WIP,
	}
}
namespace Drasario.GCU3.Game.PerformanceShop
{
	/// <summary>
	/// The messages for the player when the player sells parts.
	/// </summary>
	public enum GenericTips
	{
		InsufficientMoney,
        LevelUp
    }
}
namespace Drasario.GCU3.Game.PerformanceShop
{
	public delegate void GraphicsUpdatedEvent(
		GameObject graphicsObject );
}
namespace Drasario.GCU3.Game.PerformanceShop
{
	public delegate void GridEvent(
		Grid grid );
}
namespace Drasario.GCU3.Game.PerformanceShop
{
	public delegate void InstantiateEvent( IAsyncRef engineerRef,
	                                       Transform parentTransform,
	                                       GCU3EngineerSaveData engineerProfile );
}
namespace Drasario.GCU3.Game.PerformanceShop
{
	/// <summary>
	/// Handle engineer drop.
	/// </summary>
	public interface IEngineerDropHandler
	{
		/// <summary>
		/// Handle engineer drop.
		/// </summary>
		/// <param name="dropCandidate">Dropped engineer.</param>
		/// <returns>True if engineer drop is successful.</returns>
		bool OnEngineerDropped( PerformanceEngineer dropCandidate );
	}
}
namespace Drasario.GCU3.Game.DriveRating
{
	/// <summary>
	/// Interface of driving behaviour trigger condition.
	/// </summary>
	public interface IDriveRatingTrigger : IDisposable
	{
		float CumulatedPoints { get; }
		int CumulatedTriggerCount { get; }
		/// <summary>
		/// The string passed with an activation is the third argument. Listeners receive the
		/// trigger and its settings along with it.
		/// </summary>
		event Action<IDriveRatingTrigger, IDriveRatingTriggerSettings, string> Activated;
		event Action<IDriveRatingTrigger, IDriveRatingTriggerSettings> Deactivated;
		void Initialize();

		void Start();

		void Pause();

		void Resume();

		void Stop();

		void Reset();
		/// <summary>
		/// Returns whether the trigger fired during this update, with the earned points in the out
		/// value. modifier defaults to 0 when callers omit it.
		/// </summary>
		bool TryUpdateTrigger( float deltaTime, out float points, int modifier = 0 );
	}

	/// <summary>
	/// Restates IDisposable even though IDriveRatingTrigger already extends it. This has no extra
	/// effect.
	/// </summary>
	public interface IGrazingTrafficDriveRatingTrigger : IDriveRatingTrigger,
		IDisposable
	{
		int GrazingCount { get; }
	}

	/// <summary>
	/// Default is the zero value, used when no scoring type is set.
	/// </summary>
	public enum TriggerScoringType
	{
		Default,
		OnActivation,
		DuringActivation
	}
}
namespace Drasario.GCU3.Game.Credits
{
	/// <summary>
	/// Interface of credits entries.
	/// </summary>
	public interface ICreditsEntry
	{
		/// <summary>
		/// Name of the credit entry - If null or empty, should not display.
		/// </summary>
		string Name { get; }

		/// <summary>
		/// Hierarchical level of the credit entry.
		/// </summary>
		CreditsHierarchyLevel HierarchyLevel { get; }

		/// <summary>
		/// Inner credit entries.
		/// </summary>
		IEnumerable<ICreditsEntry> InnerEntries { get; }

		/// <summary>
		/// Is any inner credit entries.
		/// </summary>
		bool HasInnerEntries { get; }
	}
}
namespace Drasario.GCU3.Game.PerformanceShop
{
	public enum EngineerGender
	{
		Male,
		Female
	}
}
namespace Drasario.GCU3.Game.PerformanceShop
{
	/// <summary>
	///     Motions available on grid entities
	/// </summary>
	public enum EngineerMotion
	{
		/// <summary>
		/// Engineer is in idle state. It remains at the same position on the navigation grid, and shall not use any GridNavigationPath or NavMeshPath
		/// </summary>
		Idle,

		/// <summary>
		/// Engineer is walking on the grid, following a NavMeshPath computed in its world on the building navigation grid
		/// </summary>
		Walking,

		/// <summary>
		/// Engineer has encountered a building removal, and is falling into the void to teleport itself to its spawning building
		/// </summary>
		Falling,

		/// <summary>
		/// Engineer is being dragged on the grid with a GridNavigationPath
		/// </summary>
		Dragged,

		/// <summary>
		/// Engineer is locked into his assigned slot and behaving according to his job
		/// </summary>
		Working,

		/// <summary>
		/// Working engineer position which is not accessible
		/// </summary>
		Working_Inaccessible,

		/// <summary>
		/// Engineer is walking on the grid, following a NavMeshPath computed in its world on the building navigation grid without using NavMeshAgent
		/// </summary>
		Recreative,

		/// <summary>
		/// Count of motions
		/// </summary>
		Count
	}
}
namespace Drasario.GCU3.Game.PerformanceShop
{
	/// <summary>
	/// Type of floor edition action
	/// </summary>
	public enum FloorEditionAction
	{
		OK,
		Paint,
		Cancel,
		/// <summary>
		/// Sentinel equal to 3. Keep it last.
		/// </summary>
		Count
	}
}
namespace Drasario.GCU3.Game.PerformanceShop
{
	/// <summary>
	///     Define status for one "slot" the player is viewing
	/// </summary>
	public enum PaintState
	{
		// Slot is in default state, painted with primary with no specific outside info (player profile or screen containing the info)
		/// <summary>
		/// default state
		/// </summary>
		Default,
		// Slot is painted with non-primary paint and that paint will always be displayed
		/// <summary>
		/// Slot is painted with non-primary paint and that paint will always be displayed
		/// </summary>
		Bought,
		// Slot is painted with non primary paint but it won't be displayed until the player has unlocked the paint
		// this slot has the same security function as for both other engine part slot :
		// if it's possible to have a paint, you lose this paint if we remove the object entirely of the user profile, or we remove the part entirely of the server (like buildings save remote config)
		// It will NOT be lost if the paint slot is impossible to unlock for unlocked players. Any player having the support in profile will always see the part (like any normal paint)
		/// <summary>
		/// Slot is painted with non primary paint but it won't be displayed until the player has unlocked the paint
		/// </summary>
		Locked_Player,
		// Slot is painted with non-primary paint and that paint is potentially for purchase; potentially, because it depends at least upon one shop (and there is at least one shop)
		// The paint will be displayed but not the price, expiration of the paint, etc. It will show a shop level required to unlock it instead.
		/// <summary>
		/// Slot is painted with non-primary paint and that paint is potentially for purchase; potentially, because it depends at least upon one shop (and there is at least one shop)
		/// </summary>
		Locked_Workshop,
	}
}
namespace Drasario.GCU3.Game.PerformanceShop
{
	/// <summary>
	/// Notification message about paint transactions.
	/// </summary>
	public enum PaintTips
	{
		InstallPart_SamePaint,
	}
}
namespace Drasario.GCU3.Game.PerformanceShop
{
	/// <summary>
	///     Define status for one "slot" the player is viewing
	/// </summary>
	public enum PartInstallState
	{
		// Slot is either empty or depends on another slot being empty
		/// <summary>
		/// Default state
		/// </summary>
		Default,
		// Slot is the current one
		/// <summary>
		/// Slot is the current one
		/// </summary>
		Current,
		// Slot is bought by the player
		/// <summary>
		/// Slot is bought by the player
		/// </summary>
		Bought,
		// Slot is bought but the player in the transaction doesn't have the required item (i.e. player has only 300k but the item costs 400k...)
		/// <summary>
		/// Slot is bought but the player in the transaction doesn't have the required item (i.e. player has only 300k but the item costs 400k...)
		/// </summary>
		Locked_Player,
		// Slot is locked for lack of shops
		/// <summary>
		/// Slot is locked for lack of shops
		/// </summary>
		Locked_Workshop,
		// Slot is locked for lack of corresponding part / model in the tree
		/// <summary>
		/// Slot is locked for lack of corresponding part / model in the tree
		/// </summary>
		Locked_Part,
	}
}
namespace Drasario.GCU3.Game.PerformanceShop
{
	/// <summary>
	/// Notification message about part transactions.
	/// </summary>
	public enum PartTips
	{
		/// <summary>
		/// This message will be shown in the shop after escaping if the last part the player looked at is the same as the part the vehicle is assembled with.
		/// </summary>
		InstallPart_SamePart,

		/// <summary>
		/// This message will be shown in the shop after escaping if the user changed a high-level engine.
		/// </summary>
		EngineHighLvl_NoWheels
	}
}
namespace Drasario.GCU3.Game.PerformanceShop
{
	/// <summary>
	///     Define status for one "slot" the player is viewing
	/// </summary>
	public enum PartTypeSelectability
	{
		/// <summary>
		/// The slot is selectable
		/// </summary>
		Selectable,
		// Player has no slot available (0 bought)
		/// <summary>
		/// The player hasn't bought any part
		/// </summary>
		Empty,
		// Slot part type (cylinder, etc) doesn't correspond to those available; part is only displayed in the context of "None" category.
		/// <summary>
		/// Slot part type doesn't correspond to those available; part is only displayed in the context of "None" category.
		/// </summary>
		Filtered
	}
}
public interface IVehiclesOwnerProfile : IRootPlayerOwnerProfile
{
	/// <summary>
	/// Dirty tracking goes with the Clean and Has methods. Changes made outside the list's own
	/// operations may not be marked dirty.
	/// </summary>
	DirtyList<GTSProfile.GTSVehicleProfile> Vehicles { get; }

	// A default profile is generated when the meta-data player profile  is corrupted. Things that should have gone to cloud will be lost: vehicle profile, car park profile, engineers profile, ...
	bool IsDefaultVehicleProfile { get; set; }

	void CleanDirtyVehicles();

	bool HasVehiclesDirty();

	/// <summary>
	/// Called after vehicles are uploaded.
	/// </summary>
	void VehiclePostUpload();
}
namespace Drasario.GCU3.Game.Actor
{
	/// <summary>
	/// Type of vehicle
	/// </summary>
	public enum VehicleClass : byte
	{
		/// <summary>
		/// Syria
		/// </summary>
		A = 0,

		/// <summary>
		/// Berlin
		/// </summary>
		B = 1,

		/// <summary>
		/// Las Vegas
		/// </summary>
		C = 2,

		/// <summary>
		/// Wayuz (76)
		/// </summary>
		D = 3,
		Classics = 10
	}
	/// <summary>
	/// Sub-class of vehicles.
	/// </summary>
	public enum VehicleSubClass : byte
	{
		/// <summary>
		/// Default car type for A.
		/// </summary>
		A1 = 10,

		/// <summary>
		/// Supercar (Scillia).
		/// </summary>
		A2 = 14,

		/// <summary>
		/// Supercar (Empisse-AG).
		/// </summary>
		A3 = 18,

		/// <summary>
		/// Default car type for Berlin
		/// </summary>
		B1 = 40,
		B2 = 44,
		B3 = 48,

		/// <summary>
		/// Default car type for Las Vegas
		/// </summary>
		C1 = 70,
		C2 = 74,
		C3 = 78,
		/// <summary>
		/// D and Classics sub-classes follow the same spacing: D1 is 100, D2 is 104, D3 is 108, and
		/// Classics1 is 130.
		/// </summary>
		D1 = 100,
		D2 = 104,
		D3 = 108,
		Classics1 = 130
	}
}
namespace Drasario.GCU3
{
	public interface ICameraCloseUpBuilding
	{
		Game.PerformanceShop.CameraCloseUp CameraCloseUp { get; }

		void SetCloseUpViewActive(bool active);
		void CancelPartFocusingView();
	}

	public enum VehicleType
	{
		/// <summary>
		/// The zero default, meaning no vehicle type.
		/// </summary>
		None,
		RacerCar,
		TrafficCar
	}
}
/// <summary>
/// Byte-backed. Count is 15 and must stay last so it can size per-type arrays or loops. Add new
/// types before it.
/// </summary>
public enum RewardDeliveryType : byte
{
	Instant,
	Daily,
	Final,
	Challenge,
	Purchase,
	Social,
	Complete,
	LevelUp,
	Achievement,
	Tutorial,
	LoyaltyProgram,
	League,
	PreRegistration,
	LeagueLegend,
	TutorialMigration,
	/// <summary>
	/// Sentinel, not a delivery type.
	/// </summary>
	Count
}
namespace Drasario.GCU3.Ai
{
	/// <summary>
	/// Plain value struct, so copies are independent. The int fields are ids into other settings,
	/// and 0 is a valid default whose meaning depends on the lookup.
	/// </summary>
	public struct TrafficAiCreationParameters
	{
		public bool IsAvoidingOpponents;
		public int RacingLineToPathParametersId;
		public int RoutePlanificationSettingsId;
		public int DrivingSettingsId;
		public int ControlsSettingsId;
		public int AvoidanceSettingsId;
		public int SteeringTargetDistanceFromCurvatureRadiusCurveId;
		public int SteeringPidSettingsId;
		public int SteeringAngleComputationSettingsId;
		/// <summary>
		/// Upper bound on lanes. A zero default leaves no lanes unless set.
		/// </summary>
		public int MaxLaneCount;
	}
}
namespace Drasario.GCU3.Ai.DOTS
{
	/// <summary>
	/// Braking data for one entity, holding distances and the target velocity at the braking point.
	/// isInBrakingZone defaults to false on a zero-initialized component.
	/// </summary>
	public struct BrakingPointVelocityTargetData : IComponentData,
		IQueryTypeParameter
	{
		public float brakingDistance;
		public float distanceToBraking;
		public Drasario.Ai.DOTS.PathDataPointId brakingPointId;
		public float targetVelocity;
		public bool isInBrakingZone;
	}

	public interface ITrafficIAiBehaviourCreationParametersProvider
	{
		TrafficAiCreationParameters TrafficAiCreationParameters { get; }
	}
}
namespace Drasario.GCU3.Audio
{
	public interface IMusicStopperCondition
	{
		bool IsValid( GCU3MusicDelayedStopper.StoppingMusicData musicData );
	}
}
namespace Drasario.GCU3.Catalogs
{
	public enum BuildingCategory
	{
		PartShop,
		CarPark,
		Furniture,
		HiringCenter,
		Extension,
		Research,
		Repair,
		Crafting,
		TrainingCenter,
		PaintShop,
		CosmeticShop,
		RaceSelection,
		CarDealer,
		GarageMechanical,
		GarageBody,
		GarageTuning,
		PerformanceShop,
		PartsDesignerPerfShop
	}

	public interface IBackOnTrackTriggerHighwayData
	{
		void AddComponentData( EntityManager entityManager, Entity entity, Entity opponentEntity );
		void ResetComponentData( EntityManager entityManager, Entity entity );
		void RemoveComponentData( EntityManager entityManager, Entity entity );
	}

	public interface IChapterPerformanceShopAvailability
	{
		/// <summary>
		/// Try pattern: countryUid is meaningful only when this returns true.
		/// </summary>
		bool TryGetMainPerformanceShopCountryUid( out UniqueId countryUid );
		bool IsPerformanceShopAvailable( UniqueId countryUid );
	}

	public interface IEventProgressCondition
	{
		/// <summary>
		/// Gate checked before an event may advance.
		/// </summary>
		bool CanProgress();
	}

	public interface IGCU3Race : IRace
	{
		IRaceModeSetup RaceModeSetup { get; }
		UniqueId ScoringUID { get; }
		IReadOnlyList<AddressableReference> GetScenaricBehaviours();
		Game.WeatherType Weather { get; }
	}

	/// <summary>
	/// Double dispatch: each reward calls the Visit overload for its own type. A new reward type
	/// needs a new overload here, and every visitor must implement it.
	/// </summary>
	public interface IReward
	{
		void Accept( IRewardVisitor rewardVisitor );
	}

	/// <summary>
	/// One overload per concrete reward. Overload resolution is by static type, so passing an
	/// IReward directly will not compile. Go through Accept.
	/// </summary>
	public interface IRewardVisitor
	{
		void Visit( CurrencyReward currencyReward );
		void Visit( EngineerReward staffReward );
		void Visit( VehicleModelReward vehicleModelReward );
		void Visit( ListReward listReward );
		void Visit( VehiclePartReward vehiclePartReward );
		void Visit( VehiclePaintReward vehiclePartReward );
	}

	/// <summary>
	/// A vehicle filter can be checked against a live actor or against saved data. Implementations
	/// should agree on both for the same vehicle.
	/// </summary>
	public interface IVehicleFilter : IVehicleFilterVisitable
	{
		bool IsEligible( Drasario.Racing.Actor.VehicleActor.VehicleActor vehicleActor );
		bool IsEligible( GCU3VehicleSaveData vehicleSaveData );
	}

	public interface IVehicleFilterVisitable
	{
		void Accept( IVehicleFilterVisitor visitor );
	}

	/// <summary>
	/// One overload per concrete filter. A composite filter is expected to forward Accept to its
	/// children.
	/// </summary>
	public interface IVehicleFilterVisitor : IDeletable
	{
		void Visit( CompositeVehicleFilter visitedFilter );
		void Visit( ModelVehicleFilter visitedFilter );
		void Visit( PIRangeVehicleFilter visitedFilter );
		void Visit( VisualScoreVehicleFilter visitedFilter );
		void Visit( ConstructorVehicleFilter visitedFilter );
		void Visit( YearRangeVehicleFilter visitedFilter );
		void Visit( RegionVehicleFilter visitedFilter );
		void Visit( VehicleCategoryVehicleFilter visitedFilter );
		void Visit( NationalityVehicleFilter visitedFilter );
	}
}
namespace Drasario.GCU3.Dynamics
{
	/// <summary>
	/// Front and rear positions along Z bounding the crossable area. The code does not enforce
	/// FrontZ &gt; RearZ.
	/// </summary>
	public struct GrazingCrossableTrigger : IComponentData,
		IQueryTypeParameter
	{
		public float FrontZ;
		public float RearZ;
	}

	public enum TrafficDynamicsControlStrategy
	{
		SlowDownVehicle,
		IgnoreCollision,
		SlowDownVehicleAndIgnoreSteering
	}

	/// <summary>
	/// Holds only the blob reference. The traffic dynamics data is shared and read-only across
	/// entities using the same blob.
	/// </summary>
	public struct TrafficDynamicsDataBlobContainer : IComponentData,
		IQueryTypeParameter
	{
		public BlobAssetReference<TrafficDynamicsDataBlob> BlobReference;
	}
}
namespace Drasario.GCU3.Game.PerformanceShop
{
	public enum CarDragHoverState
	{
		Nothing,
		Dock_Locked,
		Dock_Empty,
		Dock_Occupied,
		Warehouse,
		Lifting,
		Docking,
		Dock_Occupied_SwapWarehouse
	}
}
