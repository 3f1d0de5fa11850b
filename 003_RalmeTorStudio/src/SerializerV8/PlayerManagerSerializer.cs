/*
 * Writes a player manager's player list as one flat msgpack array: the version, the count, then
 * five values per player. Those values are the player type, height, mass, user generator mode and
 * morphology vector. Size and Serialize fetch the per-player values by the same index i used on
 * PlayerTypes(), so those accessors must agree in order with the type list. Deserialize reads the
 * version and hands off to one of three readers. Each reader gathers parallel lists and passes
 * them in one call to a RefreshAllPlayers overload.
 */
using System.Collections.Generic;
using UnityEngine;
using xde_types;
using RalmeTor.Studio;

namespace RalmeTor.Studio.SerializerV8
{
    public class PlayerManagerSerializer : ComponentSerializer<PlayerManager>
    {
        static int version = 2;

        /// <summary>
        /// Reports this component as a singleton to whatever consumes ComponentSerializer.
        /// </summary>
        public override bool IsSingleton() { return true; }

        /// <summary>
        /// compute size
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        public override int Size(PlayerManager value) 
        {
            int size = 0;


            var playerTypes=value.PlayerTypes();
            int n=playerTypes.Count;
            // The element count is five per player plus the version and the count; for 3 players
            // that is 3*5+2 = 17.
            size += xsm.serialization.msgpack.xsm_headers.headerSize3(n * 5 + 2);

            // version
            size += xde_int.size(ref version);

            // n
            size += xde_int.size(ref n);

            // Each player contributes type, height, mass, mode and the morphology vector, in the
            // order Serialize writes them.
            for (int i=0;i< n ;i++)
            {
                int playerType = playerTypes[i];
               
                size += xde_int.size(ref playerType);
                var height= value.PlayerHeight(i);
                var mass = value.PlayerMass(i);
                var userGeneratorMode = value.GetUserGeneratorMode(i);
                size += xde_float.size(ref height);
                size += xde_float.size(ref mass);
                size += xde_int.size(ref userGeneratorMode);
               
                var morphology= value.GetPlayerMorphoParams(i);
                // The morphology term is computed by VectorDoubleSerializer from the array it is
                // given.
                size += VectorDoubleSerializer.Size(morphology);

            }
          
            return size;
        }

        /// <summary>
        /// serialize
        /// </summary>
        /// <param name="dest"></param>
        /// <param name="value"></param>
        /// <param name="offset"></param>
        /// <returns></returns>
        public override int Serialize(byte[] dest, PlayerManager value, int offset)
        {
            int start = offset;

            var playerTypes = value.PlayerTypes();
            int n = playerTypes.Count;
            // Uses the same n*5+2 count as Size. n is taken once from PlayerTypes(), so the header
            // and the loop agree.
            offset += xsm.serialization.msgpack.xsm_headers.serializeArrayHeader(dest, n * 5 + 2, offset);

            offset += xde_int.serialize(dest, version, offset);

            // The count is also written as a value, and every reader uses it, not the header, to
            // know how many player records follow.
            offset += xde_int.serialize(dest, n , offset);
            for (int i = 0; i < n; i++)
            {
                int playerType = playerTypes[i];
                offset += xde_int.serialize(dest, playerType, offset);

                offset += xde_float.serialize(dest, value.PlayerHeight(i) , offset);
                offset += xde_float.serialize(dest, value.PlayerMass(i) , offset);
                offset += xde_int.serialize(dest, value.GetUserGeneratorMode(i), offset);

                var morphology = value.GetPlayerMorphoParams(i);
                offset += VectorDoubleSerializer.Serialize(dest, morphology, offset);
            }


            return offset - start;
        }


 

         
        /// <summary>
        /// deserialize
        /// </summary>
        /// <param name="src"></param>
        /// <param name="value"></param>
        /// <param name="offset"></param>
        /// <returns></returns>
        public override int Deserialize(byte[] src, PlayerManager value, int offset)
        {
            // import from bytes
            int start = offset;
            int size = 0;
            offset += xsm.serialization.msgpack.xsm_headers.deserializeArrayHeader(src, offset, ref size);

            // deserialize version
            int version = -1;
            offset += xde_int.deserialize(src, ref version, offset);

            // Versions 0, 1 and 2 differ in which per-player fields they carry. An unknown version
            // is logged and leaves the manager unchanged.
            if (version == 0)
            {
                offset += DeserializeV0(src, value, offset);
            }
            else if(version==1)
            {
                offset += DeserializeV1(src, value, offset);
            }
            else if (version == 2)
            {
                offset += DeserializeV2(src, value,offset);
            }
            else
            {
                Debug.LogError("Cannot deserialize PlayerManager : version " + version + " not supported");
 
            }


            return offset - start;
        }
        /// <summary>
        /// version 0: playerManager 仅仅有玩家id列表
        /// </summary>
        /// <param name="src"></param>
        /// <param name="value"></param>
        /// <param name="offset"></param>
        /// <returns></returns>
        private int DeserializeV0(byte[] src, PlayerManager value, int offset)
        {
            int start = offset;

            int n = 0;
            // A version 0 stream carries only the count and one int type per player.
            offset += xde_int.deserialize(src, ref n, offset);

            List<int> playerTypes = new List<int>();
            
            for (int i = 0; i < n; i++)
            {
                int playerType = 0;
                offset += xde_int.deserialize(src, ref playerType, offset);

                playerTypes.Add(playerType);
            }

            // Passes only the type list, using the single-argument RefreshAllPlayers overload.
            value.RefreshAllPlayers(playerTypes);

            return offset - start;

        }

        /// <summary>
        /// version 1: playerManager 带有playerTypes 和对应的playerMorphoParameters
        /// </summary>
        /// <param name="src"></param>
        /// <param name="value"></param>
        /// <param name="offset"></param>
        /// <returns></returns>
        private int DeserializeV1(byte[] src, PlayerManager value, int offset)
        {
            int start = offset;

            int n = 0;
            offset += xde_int.deserialize(src, ref n, offset);

            List<int> playerTypes = new List<int>();
            List<double[]> playerMorphoParameters = new List<double[]>();

            for (int i = 0; i < n; i++)
            {
                int playerType = 0;
                offset += xde_int.deserialize(src, ref playerType, offset);
                playerTypes.Add(playerType);

                // Each version 1 record is a type followed directly by a morphology vector. The
                // empty array is passed by ref for VectorDoubleSerializer to fill.
                double[] morphology = new double[0];
                offset += VectorDoubleSerializer.Deserialize(src, ref morphology, offset);
                playerMorphoParameters.Add(morphology);

            }
          
            // The two lists are parallel: index i of each belongs to player i.
            value.RefreshAllPlayers(playerTypes, playerMorphoParameters);

            return offset - start;

        }

        /// <summary>
        /// version 2: playerManager 带有playerTypes 和对应的playerMorphoParameters, playerHeight,playerMass
        /// </summary>
        /// <param name="src"></param>
        /// <param name="value"></param>
        /// <param name="offset"></param>
        /// <returns></returns>
        private int DeserializeV2(byte[] src, PlayerManager value, int offset)
        {
            int start = offset;

            int n = 0;
            offset += xde_int.deserialize(src, ref n, offset);

            List<int> playerTypes = new List<int>();
            List<float> playerHeights = new List<float>();
            List<float> playerMasses = new List<float>();
            List<int> userGeneratorMode = new List<int>();
            List<double[]> playerMorphoParameters = new List<double[]>();

            // Reads each record in the current Serialize order: type, height, mass, user generator
            // mode, morphology.
            for (int i = 0; i < n; i++)
            {
                int playerType = 0;
                offset += xde_int.deserialize(src, ref playerType, offset);
                playerTypes.Add(playerType);
               float  height=0;
                offset += xde_float.deserialize(src, ref height, offset);
                playerHeights.Add(height);
                float mass = 0;
                offset += xde_float.deserialize(src, ref mass, offset);
                playerMasses.Add(mass);
                int mode = 0;
                offset += xde_int.deserialize(src, ref mode, offset);
                userGeneratorMode.Add(mode);
                double[] morphology = new double[0];
                offset += VectorDoubleSerializer.Deserialize(src, ref morphology, offset);
                playerMorphoParameters.Add(morphology);
            }
 
            // All five lists hold n entries, aligned by player index.
            value.RefreshAllPlayers(playerTypes,playerHeights, playerMasses,userGeneratorMode, playerMorphoParameters);

            return offset - start;

        }


    }

}
