/*
 * Queues start, stop, pause and resume requests for AI behaviours as elements of four dynamic
 * buffers on the AI manager's management entity. The constructor adds all four buffers, so it must
 * run before any request method, because GetBuffer throws when the entity lacks the buffer. Each
 * request method fetches its buffer again, scans it for the behaviour id and appends only when the
 * id is absent, so these methods never queue the same id twice in one buffer. Nothing here removes
 * elements; the start and stop queues are independent, so one id can sit in both at once.
 */
using Unity.Entities;

namespace Drasario.Ai.DOTS
{
    public class AiFsmManagementModule : System.IDisposable
    {
        #region Fields

        /// <summary>
        /// Supplies the World and the management entity for every call; it is set by the
        /// constructor and nulled by Dispose, after which any request method throws a
        /// NullReferenceException.
        /// </summary>
        private IAiManager _aiManager;

        #endregion

        #region Constructors

        public AiFsmManagementModule(IAiManager aiManager)
        {
            _aiManager = aiManager;
            EntityManager entityManager = _aiManager.World.EntityManager;

            entityManager.AddBuffer<AiBehaviourToStart>(_aiManager.AiManagementEntity);
            entityManager.AddBuffer<AiBehaviourToStop>(_aiManager.AiManagementEntity);
            entityManager.AddBuffer<AiBehaviourToPause>(_aiManager.AiManagementEntity);
            entityManager.AddBuffer<AiBehaviourToResume>(_aiManager.AiManagementEntity);
        }

        #endregion

        #region Methods

        public void Dispose()
        {
            // Only drops the manager reference; the four buffers stay on the management entity.
            _aiManager = null;
        }

        /// <summary>
        /// Queues a start with StartStateId NONE, meaning no explicit start state is requested.
        /// </summary>
        public void StartFsm(AiBehaviourId aiBehaviourId)
        {
            EntityManager entityManager = _aiManager.World.EntityManager;
            // The buffer is fetched on every call rather than cached, because structural changes
            // in the EntityManager invalidate DynamicBuffer handles.
            DynamicBuffer<AiBehaviourToStart> aiBehavioursToStart = entityManager.GetBuffer<AiBehaviourToStart>(_aiManager.AiManagementEntity);

            // Linear scan, so the first request wins: StartFsm(id) followed by StartFsm(id, 3)
            // leaves StartStateId as NONE.
            foreach (AiBehaviourToStart aiBehaviourToStart in aiBehavioursToStart)
            {
                if (aiBehaviourToStart.AiBehaviourId == aiBehaviourId)
                {
                    return; // already in buffer
                }
            }

            aiBehavioursToStart.Add(new AiBehaviourToStart()
            {
                AiBehaviourId = aiBehaviourId,
                StartStateId =  AiFsmStateId.NONE
              
            });
        }

        /// <summary>
        /// Same as the overload above but with an explicit start state; a queued entry for the same
        /// id is kept even when its start state differs.
        /// </summary>
        public void StartFsm(AiBehaviourId aiBehaviourId, AiFsmStateId startStateId)
        {
            EntityManager entityManager = _aiManager.World.EntityManager;
            DynamicBuffer<AiBehaviourToStart> aiBehavioursToStart = entityManager.GetBuffer<AiBehaviourToStart>(_aiManager.AiManagementEntity);

            foreach (AiBehaviourToStart aiBehaviourToStart in aiBehavioursToStart)
            {
                if (aiBehaviourToStart.AiBehaviourId == aiBehaviourId)
                {
                    return; // already in buffer
                }
            }

            aiBehavioursToStart.Add(new AiBehaviourToStart()
            {
                AiBehaviourId = aiBehaviourId,
                StartStateId = startStateId

            });
        }

        /// <summary>
        /// Stop requests carry only the behaviour id; a duplicate id is ignored.
        /// </summary>
        public void StopFsm(AiBehaviourId aiBehaviourId)
        {
            EntityManager entityManager = _aiManager.World.EntityManager;
            DynamicBuffer<AiBehaviourToStop> aiBehavioursToStop = entityManager.GetBuffer<AiBehaviourToStop>(_aiManager.AiManagementEntity);

            foreach (AiBehaviourToStop aiBehaviourToStop in aiBehavioursToStop)
            {
                if (aiBehaviourToStop.AiBehaviourId == aiBehaviourId)
                {
                    return; // already in buffer
                }
            }

            aiBehavioursToStop.Add(new AiBehaviourToStop()
            {
                AiBehaviourId = aiBehaviourId

            });
        }

        /// <summary>
        /// Pause requests follow the same once-per-id rule as the other queues.
        /// </summary>
        public void PauseFsm(AiBehaviourId aiBehaviourId)
        {
            EntityManager entityManager = _aiManager.World.EntityManager;
            DynamicBuffer<AiBehaviourToPause> aiBehavioursToPause = entityManager.GetBuffer<AiBehaviourToPause>(_aiManager.AiManagementEntity);

            foreach (AiBehaviourToPause aiBehaviourToPause in aiBehavioursToPause)
            {
                if (aiBehaviourToPause.AiBehaviourId == aiBehaviourId)
                {
                    return; // already in buffer
                }
            }

            aiBehavioursToPause.Add(new AiBehaviourToPause()
            {
                AiBehaviourId = aiBehaviourId

            });
        }

        /// <summary>
        /// Resume requests follow the same once-per-id rule; a matching pause entry is left in its
        /// own buffer.
        /// </summary>
        public void ResumeFsm(AiBehaviourId aiBehaviourId)
        {
            EntityManager entityManager = _aiManager.World.EntityManager;
            DynamicBuffer<AiBehaviourToResume> aiBehavioursToResume = entityManager.GetBuffer<AiBehaviourToResume>(_aiManager.AiManagementEntity);

            foreach (AiBehaviourToResume aiBehaviourToResume in aiBehavioursToResume)
            {
                if (aiBehaviourToResume.AiBehaviourId == aiBehaviourId)
                {
                    return; // already in buffer
                }
            }

            aiBehavioursToResume.Add(new AiBehaviourToResume()
            {
                AiBehaviourId = aiBehaviourId

            });
        }

        #endregion

    }
}
